/*
 * Holds the settings that one computing node reports. Equality and hashing depend only on the IP
 * address, so two reports from one address count as the same node in hash sets and dictionaries
 * even when their other values differ.
 */
namespace AspectAnalyzerCommon
{
    /// <summary>
    /// Configuration reported by a computing node, identified by its IP address.
    /// </summary>
    public class SlaveConfiguration
    {
        public string IP { get; private set; }
        public string LogFile { get; set; }
        public string MasterIP { get; set; }
        public int NumOfCachedResults { get; set; }
        public string DBSource { get; set; }
        public string DBName { get; set; }

        public SlaveConfiguration(string IP)
        {
            this.IP = IP;
        }

        public override bool Equals(object obj)
        {
            SlaveConfiguration other = obj as SlaveConfiguration;
            return other != null && other.IP == IP;
        }

        public override int GetHashCode()
        {
            // A null IP hashes to 0. This agrees with Equals, where two configurations with a null
            // IP compare equal.
            return IP == null ? 0 : IP.GetHashCode();
        }
    }
}
