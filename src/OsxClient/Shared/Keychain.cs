using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using Foundation;
using Newtonsoft.Json;
using Security;
using Shared.Debug;
using Shared.Utility.Json;

namespace Stratus.OsxClient.Shared
{
    [DataContract]
    public class KeychainItem
    {
        [DataMember(Name = "account")]
        public string Account { get; }

        [DataMember(Name = "value")]
        public string Value { get; }

        [DataMember(Name = "comment")]
        public string Comment { get; }
        
        [DataMember(Name = "description")]
        public string Description { get; }

        [JsonConstructor]
        public KeychainItem(string account, string value, string comment, string description)
        {
            Account = account;
            Value = value;
            Comment = comment;
            Description = description;
        }
    }
    
    /// <summary>
    /// Wraps keychain password items for one service name. Accounts are stored lowercased and
    /// matched case-insensitively.
    /// </summary>
    public class Keychain
    {
        private readonly string _serviceName;

        public Keychain(string serviceName)
        {
            _serviceName = serviceName;
        }

        /// <summary>
        /// When no item is found, returns false and gives an empty password.
        /// </summary>
        public bool GetPassword(string username, out string password, string comment = "Evsatix SDP")
        {
            var query = PasswordRecord(username, comment);
            var record = FindRecord(query);
            if (record == null)
            {
                password = string.Empty;
                return false;
            }

            password = NSString.FromData (record.ValueData, NSStringEncoding.UTF8);
            return true;
        }

        public SecStatusCode SetPassword(string username, string password, string comment = "Evsatix SDP", string description = "Evsatix SDP")
        {
            var record = PasswordRecord(username, comment, description);
            record.ValueData = NSData.FromString(password);
            return UpdateOrAddRecord(record);
        }

        public SecStatusCode DeletePassword(string username, string comment = "Evsatix SDP")
        {
            var query = PasswordRecord(username, comment);
            return DeleteRecord(query);
        }
        
        private SecStatusCode UpdateOrAddRecord(SecRecord record)
        {
            // An existing item is overwritten; only a missing one is added, so a second import
            // does not create duplicates.
            SecKeyChain.QueryAsRecord(record, out var status);
            if (status == SecStatusCode.Success)
            {
                return SecKeyChain.Update(record, record);
            }
            else
            {
                return SecKeyChain.Add(record);
            }
        }

        private SecRecord FindRecord(SecRecord query)
        {
            var record = SecKeyChain.QueryAsRecord(query, out var statusCode);

            if (statusCode == SecStatusCode.Success)
            {
                return record;
            }
            
            return null;
        }

        private SecStatusCode DeleteRecord(SecRecord searchRecord)
        {
            return SecKeyChain.Remove(searchRecord);
        }

        private SecRecord PasswordRecord(string username, string comment = "Evsatix SDP",
            string description = null)
        {
            var result = new SecRecord(SecKind.InternetPassword)
            {
                Service = _serviceName,
                Account = username.ToLowerInvariant(),
                Label = _serviceName,
                Comment = comment,
                MatchCaseInsensitive = true
            };
            if (description != null)
            {
                result.Description = description;
            }
            return result;
        }


        /// <summary>
        /// Removes all password keychain items matching our serviceName.
        /// </summary>
        public void Wipe()
        {
            while (true)
            {
                var items = SecKeyChain.QueryAsRecord(new SecRecord(SecKind.InternetPassword)
                {
                    Service = _serviceName,
                    Label = _serviceName,
                    Accessible = SecAccessible.WhenUnlocked
                }, 100, out _);

                if (items == null || items.Length == 0)
                {
                    break;
                }

                foreach (var item in items)
                {
                    var status = SecKeyChain.Remove(new SecRecord(SecKind.InternetPassword)
                    {
                        Account = item.Account,
                        ValueData = item.ValueData
                    });
                    if (status != SecStatusCode.Success)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Moves each matching item in two steps: add under the new name, then remove the old one. A
        /// failed add, e.g. when the new name is taken, keeps the old item; a failed removal is logged.
        /// </summary>
        public void RenameKeys(string oldPrefix, string newPrefix, string comment = "Evsatix SDP")
        {
            /*
             Migrate all keys in keychain that match account ~ 'oldPrefix*' to account ~ 'newPrefix*'
            */
            var items = SecKeyChain.QueryAsRecord(new SecRecord(SecKind.InternetPassword)
            {
                Service = _serviceName,
                Label = _serviceName,
                Comment = comment,
                Accessible = SecAccessible.WhenUnlocked
            }, 100, out _)?.Where(rec => rec.Account.StartsWith(oldPrefix)) ?? new SecRecord[] {};
             
             foreach (var item in items)
             {
                 // Replace changes every occurrence of the prefix, not only the leading one.
                 var newKey = item.Account.Replace(oldPrefix, newPrefix);
                 Log.Info($"Renaming keychain entry '${item.Account}' to '${newKey}'.");
                 var newRecord = PasswordRecord(newKey, comment);
                 newRecord.ValueData = item.ValueData;
                 if (SecKeyChain.Add(newRecord) != SecStatusCode.Success)
                 {
                     Log.Warn($"Failed to add key '{newKey}' while renaming; '{item.Account}' stays.");
                     continue;
                 }

                 var status = SecKeyChain.Remove(new SecRecord(SecKind.InternetPassword)
                 {
                     Account = item.Account,
                     ValueData = item.ValueData
                 });

                 if (status != SecStatusCode.Success)
                 {
                     Log.Warn($"Failed to remove key '${item.Account}' while renaming.");
                 }
             }
        }

        /// <summary>
        /// Items are imported one at a time; if one fails it is logged and the rest still go on.
        /// </summary>
        public void ImportItems(string jsonString)
        {
            var items  = Serializer.ToArray<KeychainItem>(jsonString);

            foreach (var item in items)
            {
                Log.Info($"Importing key: {item.Account} , {item.Comment}, {item.Description}");
                var status = SetPassword(item.Account, item.Value, item.Comment, item.Description);
                if (status != SecStatusCode.Success)
                {
                    Log.Error($"Unable to import key: {item.Account}, {item.Comment}, {item.Description}, {status}");
                }
            }
        }

        
        /// <summary>
        /// Finds all keychain password entries matching prefix.
        /// </summary>
        public List<SecRecord> FindKeys(string prefix, string comment = "Evsatix SDP")
        {
           var items =  SecKeyChain.QueryAsRecord(new SecRecord(SecKind.InternetPassword)
                {
                    Service = _serviceName,
                    Label = _serviceName,
                    Comment = comment,
                    Accessible = SecAccessible.WhenUnlocked
                }, 100, out _);
           if (items == null)
           {
               return new List<SecRecord>();
           }
            // The prefix is lowercased to match the stored accounts; only the first 100 items are
            // searched.
            return items.Where(r => r.Account.StartsWith(prefix.ToLowerInvariant())).ToList();
        }
    }
}
