/*
 * Caches the hub's mail relay settings, read from the Setting table on the first use of Instance
 * and kept for the rest of the process. Each property lists every value stored under its name and
 * is empty when there are none.
 */
using System.Collections.Generic;
using System.Linq;
using Snow.ValneLix.Domain;

namespace Snow.ValneLix.DomainSettings
{
    /// <summary>
    /// The hub's settings, read once from the Setting table: each the values stored under its name.
    /// </summary>
    public class Settings
    {
        private static Settings instance;

        public static Settings Instance
        {
            // The first access opens a context and loads the values. Later changes to the table
            // are not seen by this process.
            get { return instance ?? (instance = new Settings()); }
        }

        public List<string> MailRelayServiceAccount { get; private set; }
        public List<string> MailRelayPort { get; private set; }
        public List<string> MailRelayEnableSSL { get; private set; }

        private Settings()
        {
            using (DomainContainer context = new DomainContainer())
            {
                // Loads the whole table once and filters it in memory, so there is one query for
                // all three names.
                List<Setting> settings = context.Settings.ToList();
                MailRelayServiceAccount = settings.Where(s => s.Name == "MailRelayServiceAccount").Select(s => s.Value).ToList();
                MailRelayPort = settings.Where(s => s.Name == "MailRelayPort").Select(s => s.Value).ToList();
                MailRelayEnableSSL = settings.Where(s => s.Name == "MailRelayEnableSSL").Select(s => s.Value).ToList();
            }
        }
    }
}
