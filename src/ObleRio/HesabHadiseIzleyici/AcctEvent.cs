using System;

namespace ObleRio.HesabHadiseIzleyici
{
    /// <summary>
    /// One account-management event as the grid and the CSV show it.
    /// </summary>
    public class AcctEvent
    {
        public DateTime Time { get; set; }
        public long Id { get; set; }
        public string EventAz { get; set; }
        public string Account { get; set; }
        public string By { get; set; }
        public string Severity { get; set; }
    }
}
