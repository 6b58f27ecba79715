/*
 * Declares the contracts and data holders the core uses. CekirdekAyarlari bundles the injected
 * services: machine identity, token and device-secret stores, system information, disk settings,
 * clock and program environment. WelvaNixCekirdegi reads these through its field. JetonDurumu,
 * FaturaOzeti and CekirdekDurumu are plain snapshots that WelvaNixCekirdegi.Durum fills for the
 * tray and status window.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WelvaNix.Cekirdek.Kablolu;

namespace WelvaNix.Cekirdek
{
    /// <summary>Panelde bu bilgisayarın kimliği.</summary>
    public interface IMakineKaynagi
    {
        /// <summary>
        /// Sent as the X-Makine header on every request the core makes to the panel.
        /// </summary>
        string Kimlik { get; }
    }

    public interface ISistemBilgisi
    {
        bool EskiWindows { get; }
        /// <summary>
        /// The core consults this only when EskiWindows is true, and recomputes the certificate
        /// warning from both on each panel round.
        /// </summary>
        bool KokSertifikaVar();
    }

    /// <summary>Çekirdeğin dışarıdan aldıkları.</summary>
    public sealed class CekirdekAyarlari
    {
        /// <summary>
        /// The core dereferences these without null checks; Depo and Zaman are already needed in
        /// its constructor, ProgramOrtami only when a self-update is installed.
        /// </summary>
        public IMakineKaynagi MakineKaynagi { get; set; }
        public IJetonDeposu JetonDeposu { get; set; }
        public ICihazSirDeposu CihazSirDeposu { get; set; }
        public ISistemBilgisi SistemBilgisi { get; set; }
        public DiskAyarDeposu Depo { get; set; }
        public IZaman Zaman { get; set; }
        public IProgramOrtami ProgramOrtami { get; set; }
    }

    /// <summary>Bir POS programının jetonu var mı.</summary>
    public sealed class JetonDurumu
    {
        /// <summary>
        /// Program is one of WelvaNixCekirdegi.Programlar; Var is also false when the panel
        /// rejected the stored token, not only when none is saved.
        /// </summary>
        public string Program { get; set; }
        public bool Var { get; set; }
    }

    /// <summary>Bugünün faturaları.</summary>
    public sealed class FaturaOzeti
    {
        /// <summary>
        /// Bugun and Reddedilen restart at zero when the clock's date changes; Bekleyen is the
        /// count of .json files still waiting in the fatura folder.
        /// </summary>
        public int Bugun { get; set; }
        public DateTime? SonZaman { get; set; }
        public string SonDurum { get; set; }
        public int Bekleyen { get; set; }
        public int Reddedilen { get; set; }
    }

    /// <summary>Çekirdeğin bir anlık görüntüsü: tepsi ve durum penceresi bunu okur.</summary>
    public sealed class CekirdekDurumu
    {
        public string FirmaId { get; set; }
        public string FirmaAd { get; set; }
        public string Bulut { get; set; }
        public bool? TeknoFatura { get; set; }
        /// <summary>bagli, jeton-yok, yetki-yok, sertifika, ulasilamiyor; ilk turdan önce null.</summary>
        public string Sunucu { get; set; }
        public string YetkiKodu { get; set; }
        public DateTime? ListeZamani { get; set; }
        public string EzikPanelAdresi { get; set; }
        public string SertifikaUyarisi { get; set; }
        public IList<JetonDurumu> Jetonlar { get; set; }
        public string YerelAdres { get; set; }
        public string YerelHata { get; set; }
        public IList<JObject> Cihazlar { get; set; }
        /// <summary>
        /// Number of devices in the last panel answer whose "yol" was not "TSM".
        /// </summary>
        public int KabloluCihaz { get; set; }
        public int BekleyenKomut { get; set; }
        public int BozukKomut { get; set; }
        /// <summary>
        /// These three count the .json files directly in fis, fis\gonderilemedi and fis\belirsiz.
        /// </summary>
        public int BekleyenFis { get; set; }
        public int GonderilemeyenFis { get; set; }
        public int BelirsizFis { get; set; }
        public FaturaOzeti Fatura { get; set; }
        public string Guncelleme { get; set; }
    }
}
