/*
 * A Windows service that mirrors directory users and groups into a CGP server. On start it reads
 * `Config`, opens `Log`, logs into the CGP CLI and creates a `TaskQueue` for CGP commands. It then
 * builds one attribute list, optionally runs a paged full sync of every base DN, and registers a
 * change notifier on each base DN. Every entry, whether from the sync or from a notification, is
 * classified by its objectclass and turned into queued account or group tasks. `settingsCache`,
 * keyed by objectGUID, remembers each account's last queued name and settings so that unchanged
 * updates are skipped and renames are detected. `event_id` numbers each handled entry for the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.Protocols;
using System.ServiceProcess;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;

namespace ADSync_CGP
{
    public class ADSync_CGP : ServiceBase
    {
        Config cfg;
        CGP.CLI cli;
        ADChangeNotifier notifier;
        TaskQueue queue;
        Log log;
        private EventLog eventLog;

        /// <summary>
        /// Incremented once per handled entry and padded to `id_len` digits for the log tag: 42
        /// becomes "000042".
        /// </summary>
        private int event_id = 0;
        private int id_len = 6;

        /// <summary>
        /// The cache value: the account name and the settings last queued to CGP for one directory
        /// object.
        /// </summary>
        class User
        {
            public string Name { get; set; }
            public Dictionary<string, string> Settings { get; set; }

            public User(string _Name, Dictionary<string, string> _Settings)
            {
                Name = _Name;
                Settings = _Settings;
            }
        }

        /// <summary>
        /// Keyed by the objectguid string; filled and read by `HandleUser` and trimmed by
        /// `ReduceCache`.
        /// </summary>
        System.Collections.Concurrent.ConcurrentDictionary<string, User> settingsCache = new System.Collections.Concurrent.ConcurrentDictionary<string, User>();

        static void Main()
        {
            ServiceBase.Run(new ADSync_CGP());
        }

        public ADSync_CGP()
        {
            InitializeComponent();

            // Creating an event source needs the log to be registered before `eventLog` can write
            // to it.
            if (!EventLog.SourceExists("ADSync-CGPLogSource"))
                EventLog.CreateEventSource("ADSync-CGPLogSource", "ADSync-CGPLog");
            eventLog.Source = "ADSync-CGPLogSource";
            eventLog.Log = "ADSync-CGPLog";
        }

        protected override void OnStart(string[] args)
        {
            eventLog.WriteEntry("ADSync-CGP started");

            try
            {
                cfg = new Config();

                // The configured size limit is multiplied by 1048576 before being passed on,
                // because `Log` compares it with the file length in bytes.
                log = new Log(cfg.logDir, cfg.logLevel, cfg.logSizeLimit * 1048576, cfg.logRotationPeriod);
                log.Write(0, "Service started, version " + cfg.version);

                log.Write(1, "Connecting to CGP");
                cli = new CGP.CLI(log, cfg.CGProUsername, cfg.CGProPassword, cfg.CGProAddress, cfg.CGProPort, cfg.CGProSecureLogin, cfg.CGProSSL, cfg.CGProSSLDomain);

                queue = new TaskQueue(cli, log, cfg);

                // The same list is requested by both the full sync and the notifier, so any
                // attribute the handlers read must be added here. The optional names are added
                // only when they are set and not already present.
                List<string> notifyAttrList = new List<string>();
                notifyAttrList.Add(cfg.ADAccountNameAttribute);
                if (!string.IsNullOrEmpty(cfg.ADCGAccountStatus)) notifyAttrList.Add(cfg.ADCGAccountStatus);
                if (!notifyAttrList.Contains(cfg.ADGroupNameAttribute)) notifyAttrList.Add(cfg.ADGroupNameAttribute);
                if (!string.IsNullOrEmpty(cfg.ADCGGroupStatus) && !notifyAttrList.Contains(cfg.ADCGGroupStatus)) notifyAttrList.Add(cfg.ADCGGroupStatus);
                if (!notifyAttrList.Contains(cfg.ADGroupRealNameAttribute)) notifyAttrList.Add(cfg.ADGroupRealNameAttribute);

                notifyAttrList.Add("objectguid");
                notifyAttrList.Add("objectclass");
                notifyAttrList.Add("whencreated");
                notifyAttrList.Add("whenchanged");
                notifyAttrList.Add("member");

                //HINT: Add remaining AttributeFields to notifyAttrList without duplicates
                foreach (var field in cfg.AttributeFields.Keys)
                    if (!notifyAttrList.Contains(field))
                        notifyAttrList.Add(field);

                //HINT: Add remaining GroupFields to notifyAttrList without duplicates
                foreach (var field in cfg.GroupFields.Values)
                    if (!string.IsNullOrEmpty(field) && !notifyAttrList.Contains(field))
                        notifyAttrList.Add(field);

                // `ADCGStatusFields` may be null. They are still requested here so that
                // `GetStatus` can pass them to the status script.
                if (cfg.ADCGStatusFields != null)
                {
                    foreach (var field in cfg.ADCGStatusFields)
                        if (!notifyAttrList.Contains(field))
                            notifyAttrList.Add(field);
                }

                log.Write(2, "ADChangeNotifier attributes: " + string.Join(",", notifyAttrList));

                // The full sync finishes before the notifier is created, so changes made during
                // the sync arrive only if the notifier reports them later.
                if (cfg.ADCGSyncAllOnStart == true)
                {
                    log.Write(1, "Sync all on start is enabled, start processing");

                    ADSearcher searcher = new ADSearcher(cfg.ADAddress, log);
                    foreach (string baseDN in cfg.ADBaseDN)
                        SyncAll(searcher, baseDN, notifyAttrList);

                    log.Write(1, "Sync all on start, done processing");
                }

                notifier = new ADChangeNotifier(cfg.ADAddress, notifyAttrList, log);
                foreach (string baseDN in cfg.ADBaseDN) notifier.Register(baseDN);

                notifier.ObjectChanged += Notifier_ObjectChanged;
            }
            catch (Exception exc)
            {
                // `ErrorText` is filled by `Log.ThrowException`. Other exceptions leave it empty,
                // and the full text on the next line still records them.
                eventLog.WriteEntry("Exception thrown: " + exc.Data["ErrorText"]);
                eventLog.WriteEntry("Exception message: " + exc.ToString());

                // Stopping runs `OnStop` on a partly started service, which is why every field
                // there is null-checked.
                Stop();
            }
        }

        /// <summary>
        /// The notifier is disposed first so that no new events arrive, then the queue, then the
        /// CGP session. The log is closed last so the earlier steps can still write to it.
        /// </summary>
        protected override void OnStop()
        {
            if (notifier != null)
                notifier.Dispose();

            if(queue != null)
                queue.Dispose();

            if (cli != null)
            {
                if (log != null) log.Write(1, "Logging out of CGP");
                cli.Logout();
            }

            if (log != null)
            {
                log.Write(0, "Service stopped");
                log.Dispose();
            }

            eventLog.WriteEntry("ADSync-CGP stopped");
        }

        /// <summary>
        /// Walks every page returned by `FindAll` and dispatches each entry just like a
        /// notification. Unlike `Notifier_ObjectChanged`, it does not skip `isdeleted` entries and
        /// never trims the cache. A null entry returns from the whole method, skipping the
        /// remaining pages.
        /// </summary>
        private void SyncAll(ADSearcher searcher, string baseDN, List<string> attributes)
        {
            var searchResponses = searcher.FindAll(baseDN, attributes.ToArray());

            foreach (SearchResponse response in searchResponses)
            {
                foreach (SearchResultEntry obj in response.Entries)
                {
                    if (obj == null) return;

                    event_id++;
                    var id = event_id.ToString().PadLeft(id_len, '0');
                    log.Write(2, "Handle " + obj.DistinguishedName, id);

                    LogObj(obj, id);

                    var objectClass = GetObjectClass(obj);
                    var objectType = GetObjectTypeByClass(objectClass);

                    if (objectType == "user")
                        HandleUser(obj, id);
                    else if (objectType == "group")
                        HandleGroup(obj, id);
                    else
                        log.Write(2, "Unknown object type, skip", id);
                }
            }
        }

        /// <summary>
        /// Each configured directory attribute maps to a CGP setting name; only its first value is
        /// used, and a missing attribute yields "#NULL#". Because `Add` is used, a target name
        /// already present in `settings` (for example "AccessModes") throws `ArgumentException`.
        /// </summary>
        private void FillAccountSettings(SearchResultEntry obj, Dictionary<string, string> settings)
        {
            foreach (string field in cfg.AttributeFields.Keys)
            {
                if (obj.Attributes.Contains(field))
                {
                    settings.Add(cfg.AttributeFields[field], obj.Attributes[field].GetValues(typeof(string))[0].ToString());
                }
                else
                {
                    settings.Add(cfg.AttributeFields[field], "#NULL#");
                }
            }
        }

        /// <summary>
        /// Get CG defaults for groups
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> GetDefaultGroupSettings()
        {
            // Every group starts from these five values. GroupFields and RealName may overwrite
            // them afterwards.
            Dictionary<string, string> settings = new Dictionary<string, string>();

            settings["Expand"] = "YES";
            settings["RejectAutomatic"] = "YES";
            settings["RemoveAuthor"] = "YES";
            settings["RemoveToAndCc"] = "YES";
            settings["SetReplyTo"] = "YES";

            return settings;
        }

        /// <summary>
        /// Joins all objectclass values, each followed by a space, for example "top person user ".
        /// It returns an empty string when the attribute is absent.
        /// </summary>
        private string GetObjectClass(SearchResultEntry obj)
        {
            string objClassString = "";

            if (obj.Attributes.Contains("objectclass"))
            {
                foreach (var val in obj.Attributes["objectclass"].GetValues(typeof(string)))
                    objClassString += val + " ";
            }

            return objClassString;
        }

        private List<string> GetGroupMemberDNs(SearchResultEntry obj)
        {
            List<string> members = new List<string>();

            if (obj.Attributes.Contains("member"))
            {
                foreach (string val in obj.Attributes["member"].GetValues(typeof(string)))
                    members.Add(val);
            }

            return members;
        }

        /// <summary>
        /// Uses substring matching and checks the account class first, so an entry whose class
        /// string contains both configured classes is handled as a user. Example: with an account
        /// class of "person", "top person organizationalPerson user " gives "user".
        /// </summary>
        private string GetObjectTypeByClass(string objectClass)
        {
            if (objectClass.Contains(cfg.ADAccountObjectClass))
                return "user";
            else if (objectClass.Contains(cfg.ADGroupObjectClass))
                return "group";
            else
                return "";
        }

        /// <summary>
        /// Removes randomly chosen entries until the count is no larger than `cacheSize`. A failed
        /// `TryRemove` is retried every 100 ms on the same key. Evicted accounts simply get their
        /// next update sent again.
        /// </summary>
        private void ReduceCache()
        {
            log.Write(4, "Start reduce cache procedure");

            int removed = 0;

            Random rnd = new Random();
            while (settingsCache.Count > cfg.cacheSize)
            {
                string remove_key = settingsCache.ElementAt(rnd.Next(0, settingsCache.Count)).Key;
                User removed_user;

                while (!settingsCache.TryRemove(remove_key, out removed_user)) Thread.Sleep(100);
                removed++;
            }

            log.Write(4, "Done reduce cache procedure, " + removed.ToString() + " random elements removed");
        }

        /// <summary>
        /// Dumps every attribute value at level 5. objectguid is skipped, and multi-valued
        /// attributes produce one line per value.
        /// </summary>
        private void LogObj(SearchResultEntry obj, string id)
        {
            string records = string.Format("Data:{0}", Environment.NewLine);

            foreach (string attribute in obj.Attributes.AttributeNames)
            {
                if (attribute == "objectguid")
                    continue;

                foreach (var record in obj.Attributes[attribute].GetValues(typeof(string)))
                        records += string.Format("{0}: {1}{2}", attribute, record, Environment.NewLine);
            }

            log.Write(5, records, id);
        }

        private void Notifier_ObjectChanged(object sender, ObjectChangedEventArgs e)
        {
            var obj = e.Result;

            if (obj == null) return;

            event_id++;
            var id = event_id.ToString().PadLeft(id_len, '0');
            
            // The trim runs only on every `cacheSize`-th event. With a `cacheSize` of 1000, events
            // 1000, 2000 and so on check the size, and only an oversized cache is reduced.
            if (event_id % cfg.cacheSize == 0 && settingsCache.Count > cfg.cacheSize) ReduceCache();

            log.Write(2, "Handle " + obj.DistinguishedName, id);

            LogObj(obj, id);

            //HINT: Don't handle deleted objects
            if (obj.Attributes.Contains("isdeleted"))
            {
                log.Write(2, "Deleted object, ignore", id);
                return;
            }

            var objectClass = GetObjectClass(obj);
            var objectType = GetObjectTypeByClass(objectClass);

            if (objectType == "user")
                HandleUser(obj, id);
            else if (objectType == "group")
                HandleGroup(obj, id);
            else
            {
                log.Write(2, "Unknown object type, skip", id);
                return;
            }
        }

        /// <summary>
        /// With a status script configured, the script result is the status. It receives "#type#"
        /// plus the first value of each status field present on the entry. Without a script, the
        /// status comes from the account or group status attribute. Every failure returns
        /// "invalid", which contains none of "enabled", "disabled" or "deleted", so callers skip
        /// the entry.
        /// </summary>
        private string GetStatus(string type, SearchResultEntry obj, string id)
        {
            if (!string.IsNullOrEmpty(cfg.ADCGStatusScript))
            {
                Dictionary<string, string> callbackParams = new Dictionary<string, string>();
                callbackParams["#type#"] = type;

                foreach (var field in cfg.ADCGStatusFields)
                    if (obj.Attributes.Contains(field))
                        callbackParams.Add(field, obj.Attributes[field].GetValues(typeof(string))[0].ToString());

                var result = cli.RunScript(cfg.CGProUsername, cfg.ADCGStatusScript, callbackParams);

                if (string.IsNullOrEmpty(result))
                {
                    log.Write(2, "Failed to execute status script " + cfg.ADCGStatusScript, id);
                    return "invalid"; //HINT: Do nothing if there was a CG error, it is better to avoid deleting alive groups (due to network or other errors)
                }
                else return result;
            }
            else if(type == "account")
            {
                if (!obj.Attributes.Contains(cfg.ADCGAccountStatus))
                {
                    log.Write(2, "Account status attribute " + cfg.ADCGAccountStatus + " is missing, skip", id);
                    return "invalid";
                }
                else return obj.Attributes[cfg.ADCGAccountStatus].GetValues(typeof(string))[0].ToString();
            }
            else
            {
                if (!obj.Attributes.Contains(cfg.ADCGGroupStatus))
                {
                    log.Write(2, "Group status attribute " + cfg.ADCGGroupStatus + " is missing, skip", id);
                    return "invalid";
                }
                else return obj.Attributes[cfg.ADCGGroupStatus].GetValues(typeof(string))[0].ToString();
            }
        }

        /// <summary>
        /// Queues CGP work for one user entry: an optional rename, then a settings update, unless
        /// the cache shows that identical settings were already queued. A name without '@' gets the
        /// default domain appended when one is configured.
        /// </summary>
        private void HandleUser(SearchResultEntry obj, string id)
        {
            //HINT: First validate account name, important for deleted accounts
            if (!obj.Attributes.Contains(cfg.ADAccountNameAttribute))
            {
                log.Write(2, "Account name attribute " + cfg.ADAccountNameAttribute + " is missing, skip", id);
                return;
            }

            // Only the first value of the name attribute is used.
            string accountName = obj.Attributes[cfg.ADAccountNameAttribute].GetValues(typeof(string))[0].ToString();

            if (accountName.IndexOf('@') == -1 && !string.IsNullOrEmpty(cfg.ADCGDefaultDomainName))
                accountName = accountName + "@" + cfg.ADCGDefaultDomainName;

            //HINT: Generate settings dictionary
            Dictionary<string, string> settings = new Dictionary<string, string>();

            //HINT: objectguid is used as cache key
            string objectGUID = obj.Attributes["objectguid"].GetValues(typeof(string))[0].ToString();

            //HINT: Handle account status
            string accountStatus = GetStatus("account", obj, id);

            //HINT: Account enabled
            if (accountStatus.ToLower().Contains("enabled"))
            {
                settings["AccessModes"] = "#NULL#";
            }
            //HINT: Account disabled
            else if (accountStatus.ToLower().Contains("disabled"))
            {
                settings["AccessModes"] = "None";
            }
            //HINT: Account deleted
            else if (accountStatus.ToLower().Contains("deleted"))
            {
                // A deleted account is renamed with a "deleted_" prefix and blocked. The rest of
                // the method then works with the new name.
                string newAccountName = "deleted_" + accountName;

                log.Write(3, string.Format("Rename account: {0} -> {1}", accountName, newAccountName), id);
                queue.AddTask(new CGP.CLIRenameAccount(accountName, newAccountName));
                accountName = newAccountName;

                settings["AccessModes"] = "None";
            }
            //HINT: Invalid status, skip
            else
            {
                log.Write(2, "Account status is incorrect, skip", id);
                return;
            }

            //HINT: Fill settings dictionary with AttributeFields
            FillAccountSettings(obj, settings);
            
            // A cached name that differs from the current one means the directory name changed, so
            // the rename is queued before the settings update and the update hits the new name.
            // For deleted accounts the rename is already queued above, so only the cached name is
            // updated.
            if(settingsCache.ContainsKey(objectGUID) && settingsCache[objectGUID].Name != accountName)
            {
               if(!accountStatus.ToLower().Contains("deleted")) //HINT: Account was already renamed
               {
                   log.Write(3, string.Format("Rename account: {0} -> {1}", settingsCache[objectGUID].Name, accountName), id);
                   queue.AddTask(new CGP.CLIRenameAccount(settingsCache[objectGUID].Name, accountName));
               }
               settingsCache[objectGUID].Name = accountName;
            }
            
            foreach (var key in settingsCache.Keys)
            {
                // `SequenceEqual` compares pairs in enumeration order. The settings are always
                // built in the same sequence (status first, then AttributeFields order), so equal
                // content compares equal.
                if (key == objectGUID && settingsCache[key].Settings.SequenceEqual(settings))
                {
                    log.Write(5, "Cache: " + Dict.ToDebugString(settingsCache[key].Settings), id);
                    log.Write(5, "Current: " + Dict.ToDebugString(settings), id);

                    log.Write(2, "Cache settings are equal, skip", id);
                    return;
                }
            }

            log.Write(3, "Update account settings " + accountName, id);
            // The cache is updated right after queueing, so it records what was queued, not what
            // CGP confirmed.
            queue.AddTask(new CGP.CLIUpdateAccountSettings(accountName, settings));

            //HINT: AddOrUpdate settings cache
            settingsCache.AddOrUpdate(objectGUID, new User(accountName, settings), (key, oldValue) => new User(accountName, settings));
        }

        /// <summary>
        /// Builds group settings from the defaults, RealName and GroupFields, then acts on the
        /// status. "Enabled" and "disabled" both lead to a full set of settings and members,
        /// "deleted" queues a delete, and anything else is skipped. Member names are resolved from
        /// each member DN and get no default domain appended.
        /// </summary>
        private void HandleGroup(SearchResultEntry obj, string id)
        {
            //HINT: Validate group name
            if (!obj.Attributes.Contains(cfg.ADGroupNameAttribute))
            {
                log.Write(2, "Group name attribute " + cfg.ADGroupNameAttribute + " is missing, skip", id);
                return;
            }

            string groupName = obj.Attributes[cfg.ADGroupNameAttribute].GetValues(typeof(string))[0].ToString();

            if (groupName.IndexOf('@') == -1 && !string.IsNullOrEmpty(cfg.ADCGDefaultDomainName))
                groupName = groupName + "@" + cfg.ADCGDefaultDomainName;

            //HINT: Generate settings dictionary
            Dictionary<string, string> settings = GetDefaultGroupSettings();

            //HINT: Add group RealName
            if (obj.Attributes.Contains(cfg.ADGroupRealNameAttribute))
            {
                settings["RealName"] = obj.Attributes[cfg.ADGroupRealNameAttribute].GetValues(typeof(string))[0].ToString();
            }

            //HINT: Fill settings dictionary with GroupFields
            foreach (var field in cfg.GroupFields.Keys)
            {
                if (!string.IsNullOrEmpty(cfg.GroupFields[field]) && obj.Attributes.Contains(cfg.GroupFields[field]))
                {
                    settings[field] = obj.Attributes[cfg.GroupFields[field]].GetValues(typeof(string))[0].ToString();
                }
            }

            //HINT: Handle group status
            string groupStatus = GetStatus("group", obj, id);

            //HINT: Group enabled
            if (groupStatus.ToLower().Contains("enabled"))
            {
                //ok, continue...
            }
            //HINT: Group disabled
            else if (groupStatus.ToLower().Contains("disabled"))
            {
            }
            //HINT: Group deleted
            else if (groupStatus.ToLower().Contains("deleted"))
            {
                log.Write(3, "Delete group: " + groupName, id);
                queue.AddTask(new CGP.CLIDeleteGroup(groupName));
                return;
            }
            //HINT: Unknown status, skip
            else
            {
                log.Write(2, "Group status is incorrect, skip", id);
                return;
            }

            List<string> members = new List<string>();

            //HINT: Add group members
            //HINT: CG supports DN usernames but since AD is the main authority it might cause troubles
            //HINT: Better to use friendly names (usernames) for group members
            //HINT: First add group members DNs in list
            List<string> member_dns = GetGroupMemberDNs(obj);

            // A group with no members is still set, with an empty list, so CGP's member list
            // follows the directory.
            if (member_dns.Count() == 0)
            {
                log.Write(3, "Empty member list, set group: " + groupName, id);
                queue.AddTask(new CGP.CLISetGroup(groupName, settings, member_dns.ToArray()));
                return;
            }

            //HINT: AD search member by DN and get its username
            log.Write(3, "Request group members from AD for group: " + groupName);
            try
            {
                ADSearcher searcher = new ADSearcher(cfg.ADAddress, log);

                // A DN that returns no entries is dropped silently. Any exception during lookup
                // ends the handling of this group before `CLISetGroup` is queued.
                foreach (string member_dn in member_dns)
                {
                    SearchResponse response = searcher.FindByDn(member_dn);
                    if (response.Entries.Count > 0)
                    {
                        string member_name;

                        if (response.Entries[0].Attributes.Contains(cfg.ADAccountNameAttribute))
                        {
                            // The account name attribute wins over the group name attribute, so a
                            // user member is listed by its account name and a nested group by its
                            // group name.
                            member_name = response.Entries[0].Attributes[cfg.ADAccountNameAttribute][0].ToString();
                        }
                        else if (response.Entries[0].Attributes.Contains(cfg.ADGroupNameAttribute))
                        {
                            member_name = response.Entries[0].Attributes[cfg.ADGroupNameAttribute][0].ToString();
                        }
                        else
                        {
                            log.Write(2, string.Format("Could not find neither account nor group name attribute in member entry {0}, skip", member_dn));
                            continue;
                        }

                        members.Add(member_name);
                        log.Write(4, "Group member found: " + member_name, id);
                    }
                }

                log.Write(3, "Set group: " + groupName, id);
                queue.AddTask(new CGP.CLISetGroup(groupName, settings, members.ToArray()));
            }
            catch (Exception ex)
            {
                log.Write(1, "Abort group handling on exception: " + ex.Message);
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // `components` is never assigned in this class, so only the base disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components = null;

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            this.ServiceName = "ADSync-CGP";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
        }

        #endregion
    }
}
