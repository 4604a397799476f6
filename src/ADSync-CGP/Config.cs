/*
 * Loads every appSettings entry into a dictionary once, then pulls each known key out of it with
 * CutField to fill the public fields. Along the way it applies defaults and throws when required
 * AD or CGPro settings are absent. Each recognized key is removed as it is read, so whatever is
 * left at the end becomes AttributeFields. Errors are raised as a plain Exception whose
 * Data["ErrorText"] holds the message prefixed with "Config: ".
 */
using System.Configuration;
using System.Collections.Generic;

namespace ADSync_CGP
{
    public class Config
    {
        /// <summary>
        /// Hard-coded here, never read from settings.
        /// </summary>
        public string version = "1.2.6";

        public string[] ADBaseDN;
        public string ADAddress;
        public string ADAccountNameAttribute;
        public string ADGroupNameAttribute;
        public string ADGroupRealNameAttribute;
        public string ADCGAccountStatus;
        public string ADCGGroupStatus;
        public string ADAccountObjectClass;
        public string ADGroupObjectClass;
        /// <summary>
        /// The constructor always writes the same eight keys; a key's value is null when its
        /// matching ADGroup* setting is absent.
        /// </summary>
        public Dictionary<string, string> GroupFields = new Dictionary<string,string>();
        public string[] CGProAddress;
        public string CGProUsername;
        public string CGProPassword;
        public int CGProPort;
        public bool CGProSSL;
        public string CGProSSLDomain;
        public bool CGProSecureLogin;
        public int cacheSize;
				public string logDir;
        public int logLevel;
        public int logSizeLimit;
				public int logRotationPeriod;
        public string ADCGStatusScript;
        public string ADCGPostCreateScript;
        public string ADCGPostUpdateScript;
        /// <summary>
        /// Filled only when ADCGStatusScript is set, otherwise it stays null.
        /// </summary>
        public string[] ADCGStatusFields;
        public bool ADCGSyncAllOnStart;
        public string ADCGDefaultDomainName;
        /// <summary>
        /// Every appSettings key the constructor did not consume, with its raw string value.
        /// </summary>
        public Dictionary<string, string> AttributeFields;

        /// <summary>
        /// Copies the settings into a separate dictionary so that CutField can remove entries
        /// without touching the configuration itself.
        /// </summary>
        private Dictionary<string, string> ReadAppSettings()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>(ConfigurationManager.AppSettings.Count);
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                dict.Add(key, ConfigurationManager.AppSettings[key]);
            }
            return dict;
        }
        /// <summary>
        /// Returns the value and removes the key, or returns null when the key is absent. A second
        /// read of the same key therefore gives null, and the removal is what leaves only
        /// unrecognized keys behind.
        /// </summary>
        private string CutField(string key, Dictionary<string, string> dict)
        {
            string res = null;
            if (dict.ContainsKey(key))
            {
                res = dict[key];
                dict.Remove(key);
            }
            return res;
        }
        /// <summary>
        /// The message goes into Data["ErrorText"] rather than Message, so catchers must read it
        /// from there.
        /// </summary>
        private void ThrowException(string errorText)
        {
            System.Exception ex = new System.Exception();
            ex.Data.Add("ErrorText", "Config: " + errorText);

            throw ex;
        }

        public Config()
        {
			Dictionary<string, string> d = ReadAppSettings();

			ADAddress = CutField("ADAddress", d);

            ADBaseDN = CutField("ADBaseDN", d).Split('|');

			// Only the exact lowercase "true" enables this; "True" or a missing key gives false.
			// CGProSSL and CGProSecureLogin follow the same rule.
			ADCGSyncAllOnStart = string.Equals(CutField("ADCGSyncAllOnStart", d), "true");

			ADCGStatusScript = CutField("ADCGStatusScript", d);
			if (!string.IsNullOrEmpty(ADCGStatusScript))
			{
				// A comma-separated list, for example "a,b" gives two field names. It is read only
				// when a status script is configured.
				ADCGStatusFields = CutField("ADCGStatusFields", d).Split(',');
				if (ADCGStatusFields.Length == 0) ThrowException("ADStatusFields array is empty");
			}

			ADCGPostCreateScript = CutField("ADCGPostCreateScript", d);

			ADCGPostUpdateScript = CutField("ADCGPostUpdateScript", d);

			ADCGAccountStatus = CutField("ADCGAccountStatus", d);
			ADAccountNameAttribute = CutField("ADAccountNameAttribute", d);
            if (string.IsNullOrEmpty(ADAccountNameAttribute)) ADAccountNameAttribute = "sAMAccountName";

            ADAccountObjectClass = CutField("ADObjectClass", d);
            if (string.IsNullOrEmpty(ADAccountObjectClass)) ADAccountObjectClass = "organizationalPerson";

            // Besides a base DN and name attribute, either a fixed account status or a status
            // script must be configured.
            if (ADBaseDN.Length == 0 || string.IsNullOrEmpty(ADAccountNameAttribute) || (string.IsNullOrEmpty(ADCGAccountStatus) && string.IsNullOrEmpty(ADCGStatusScript)))
				ThrowException("AD settings are missing");

            ADGroupNameAttribute = CutField("ADGroupNameAttribute", d);
            if (string.IsNullOrEmpty(ADGroupNameAttribute)) ADGroupNameAttribute = "sAMAccountName";

            ADCGGroupStatus = CutField("ADCGGroupStatus", d);

            ADGroupRealNameAttribute = CutField("ADGroupRealNameAttribute", d);
            if (string.IsNullOrEmpty(ADGroupRealNameAttribute)) ADGroupRealNameAttribute = "cn";

            ADGroupObjectClass = CutField("ADGroupObjectClass", d);
            if (string.IsNullOrEmpty(ADGroupObjectClass)) ADGroupObjectClass = "group";

            // Assigning through the indexer stores null for a missing setting instead of leaving
            // the key out.
            GroupFields["SetReplyTo"] = CutField("ADGroupSetReplyTo", d);
            GroupFields["Expand"] = CutField("ADGroupExpand", d);
            GroupFields["RemoveAuthor"] = CutField("ADGroupRemoveAuthor", d);
            GroupFields["EmailDisabled"] = CutField("ADGroupEmailDisabled", d);
            GroupFields["FinalDelivery"] = CutField("ADGroupFinalDelivery", d);
            GroupFields["RejectAutomatic"] = CutField("ADGroupRejectAutomatic", d);
            GroupFields["RemoveToAndCc"] = CutField("ADGroupRemoveToAndCc", d);
            GroupFields["SignalDisabled"] = CutField("ADGroupSignalDisabled", d);

			ADCGDefaultDomainName = CutField("ADCGDefaultDomainName", d);

			// A comma-separated list of server addresses.
			CGProAddress = CutField("CGProAddress", d).Split(',');
			CGProUsername = CutField("CGProUsername", d);
			CGProPassword = CutField("CGProPassword", d);
			if (CGProAddress.Length == 0 || string.IsNullOrEmpty(CGProUsername) || string.IsNullOrEmpty(CGProPassword))
				ThrowException("CGPro settings are missing");

			string portValue = CutField("CGProPort", d);
			// On failure TryParse writes 0 into CGProPort, so the default must be assigned again
			// here; for example, "abc" ends as 106.
			if (portValue == null || !int.TryParse(portValue, out CGProPort))
				CGProPort = 106; // 106 = default CLI port

			CGProSSL = string.Equals(CutField("CGProSSL", d), "true");

            CGProSSLDomain = CutField("CGProDomain", d);

			CGProSecureLogin = string.Equals(CutField("CGProSecureLogin", d), "true");

            logDir = CutField("LogDir", d);
            if (string.IsNullOrEmpty(logDir)) logDir = @"C:\Program Files (x86)\CommuniGate Systems\ADSync-CGP";

			string logLevelValue = CutField("LogLevel", d);
			// The remaining integers use the same pattern: a missing, empty or non-numeric value
			// falls back to the default on the next line.
			if (string.IsNullOrEmpty(logLevelValue) || !int.TryParse(logLevelValue, out logLevel))
				logLevel = 4; // default

			string logSizeLimitValue = CutField("LogSizeLimit", d);
			if (string.IsNullOrEmpty(logSizeLimitValue) || !int.TryParse(logSizeLimitValue, out logSizeLimit))
				logSizeLimit = 3; // default

			string logRotationPeriodValue = CutField("LogRotationPeriod", d);
			if (string.IsNullOrEmpty(logRotationPeriodValue) || !int.TryParse(logRotationPeriodValue, out logRotationPeriod))
				logRotationPeriod = 60; // default

			string cacheSizeValue = CutField("CacheSize", d);
			if (string.IsNullOrEmpty(cacheSizeValue) || !int.TryParse(cacheSizeValue, out cacheSize))
				cacheSize = 1000; // default

			// these fields are obsolete so ignore them
			CutField("ADCGAccountStatusCheck", d);

            // leftover after process
            AttributeFields = d;
        }
    }
}
