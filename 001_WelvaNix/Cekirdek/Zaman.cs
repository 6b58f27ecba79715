/*
 * Wraps the current local time behind an interface so tests can substitute a settable clock.
 */
using System;

namespace WelvaNix.Cekirdek
{
    public interface IZaman
    {
        DateTime Simdi { get; }
    }

    /// <summary>Bilgisayarın saati.</summary>
    public sealed class SistemZamani : IZaman
    {
        public DateTime Simdi { get { return DateTime.Now; } }
    }
}
