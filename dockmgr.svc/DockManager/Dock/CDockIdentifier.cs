/*
 * Keeps an in-memory catalogue of attached docks, keyed by identifier, and mirrors it to a JSON
 * file under the logger's file path. The static constructor loads that file once, or creates it
 * empty, before any member runs. Each change updates the dictionary first and then overwrites the
 * file from the dictionary's values. AddDock inserts or merges records, the edit methods change
 * only the update flag, the delete methods remove entries, and GetDocks hands out a list of the
 * records.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DockManager.Dock
{
    /// <summary>
    /// Cache helpers for the history of attached docks, kept in a JSON file.
    /// </summary>
    public static class CDockIdentifierHelper
    {
        /// <summary>
        /// One dock record, stored as an element of the JSON list; DockIdentifier doubles as the
        /// catalogue key.
        /// </summary>
        public class CDockIdentifier
        {
            public string DockIdentifier { get; set; }
            public string FirmwareVersion { get; set; }
            public string LastUpdateOn { get; set; }
            public bool UpdateFlag { get; set; }

            public CDockIdentifier(string dockIdentifier, string fwVersion, string lastUpdateOn, bool updateFlag)
            {
                DockIdentifier = dockIdentifier;
                FirmwareVersion = fwVersion;
                LastUpdateOn = lastUpdateOn;
                UpdateFlag = updateFlag;
            }
        }

        private static JsonSerializer serializer { get; } = new JsonSerializer();
        public static string FULL_PATH { get; } = Logger.GetFilePath() + @"\Evritra\DockManager\Config\dm-dockattach-history.json";
        /// <summary>
        /// Replaced wholesale by the constructor and DeleteAllDock; all other methods change it in
        /// place.
        /// </summary>
        private static Dictionary<string, CDockIdentifier> dockCatalogue { get; set; } = new Dictionary<string, CDockIdentifier>();

        static CDockIdentifierHelper()
        {
            serializer.Formatting = Formatting.Indented;
            if (File.Exists(FULL_PATH) == true)
            {
                using (StreamReader stream = File.OpenText(FULL_PATH))
                {
                    // An empty file, such as the one created below or left by DeleteAllDock,
                    // deserializes to null and is handled next.
                    var list = serializer.Deserialize(stream, typeof(List<CDockIdentifier>)) as List<CDockIdentifier>;
                    if (list == null)
                    {
                        dockCatalogue = new Dictionary<string, CDockIdentifier>();
                        return;
                    }
                    // A repeated identifier in the file makes ToDictionary throw, so the type
                    // fails to initialize.
                    dockCatalogue = list.ToDictionary((CDockIdentifier dock) => { return dock.DockIdentifier; });
                }
            }
            else
            {
                // The handle is closed at once so later writes can open the file.
                using (File.Create(FULL_PATH)) { dockCatalogue = new Dictionary<string, CDockIdentifier>(); }
            }
        }

        public static void AddDock(params CDockIdentifier[] new_docks)
        {
            foreach (var paramDock in new_docks)
            {
                string paramIdentifer = paramDock.DockIdentifier;
                if (dockCatalogue.ContainsKey(paramIdentifer) == false) 
                {
                    dockCatalogue.Add(paramDock.DockIdentifier, paramDock);
                }
                else
                {
                    // Only an exactly empty firmware version keeps the stored one; any other
                    // value, null included, replaces it. Example: stored 1.2 with incoming empty
                    // keeps 1.2 but takes the new flag and date.
                    if (paramDock.FirmwareVersion != string.Empty)
                    {
                        dockCatalogue[paramIdentifer].UpdateFlag = paramDock.UpdateFlag;
                        dockCatalogue[paramIdentifer].FirmwareVersion = paramDock.FirmwareVersion;
                        dockCatalogue[paramIdentifer].LastUpdateOn = paramDock.LastUpdateOn;
                    }
                    else
                    {
                        //Keep the firmware version already registered
                        dockCatalogue[paramIdentifer].UpdateFlag = paramDock.UpdateFlag;
                        dockCatalogue[paramIdentifer].LastUpdateOn = paramDock.LastUpdateOn;
                    }
                }
                // The file is rewritten after each dock, so it holds every dock handled before a
                // later one throws.
                using (StreamWriter stream = File.CreateText(FULL_PATH))
                {
                    serializer.Serialize(stream, dockCatalogue.Values);
                }
            }
        }

        /// <summary>
        /// Unknown identifiers are skipped and cause no write.
        /// </summary>
        public static void EditDock(bool new_flag, params string[] dockID)
        {
            foreach (var paramDock in dockID)
            {
                if (dockCatalogue.ContainsKey(paramDock) == true)
                {
                    dockCatalogue[paramDock].UpdateFlag = new_flag;
                    using (StreamWriter stream = File.CreateText(FULL_PATH))
                    {
                        serializer.Serialize(stream, dockCatalogue.Values);
                    }
                }
            }
        }

        /// <summary>
        /// Setting a property leaves the dictionary's structure unchanged, so enumerating Values
        /// stays valid; an empty catalogue writes nothing.
        /// </summary>
        public static void EditAllDock(bool new_flag)
        {
            foreach (var paramDock in dockCatalogue.Values)
            {
                string paramIdentifier = paramDock.DockIdentifier;
                if (dockCatalogue.ContainsKey(paramIdentifier))
                {
                    dockCatalogue[paramIdentifier].UpdateFlag = new_flag;
                    using (StreamWriter stream = File.CreateText(FULL_PATH))
                    {
                        serializer.Serialize(stream, dockCatalogue.Values);
                    }
                }
            }
            
        }

        /// <summary>
        /// The loop runs over dockID, not the dictionary, so removing inside it is allowed; unknown
        /// identifiers are ignored.
        /// </summary>
        public static void DeleteDock(params string[] dockID)
        {
            foreach (var paramDock in dockID)
            {
                if (dockCatalogue.ContainsKey(paramDock) == true)
                {
                    dockCatalogue.Remove(paramDock);
                    using (StreamWriter stream = File.CreateText(FULL_PATH))
                    {
                        serializer.Serialize(stream, dockCatalogue.Values);
                    }
                }
            }
        }

        /// <summary>
        /// Truncates the file to zero bytes, which the constructor later reads back as an empty
        /// catalogue.
        /// </summary>
        public static void DeleteAllDock()
        {
            dockCatalogue = new Dictionary<string, CDockIdentifier>();
            File.Create(FULL_PATH).Dispose();
        }

        public static List<CDockIdentifier> GetDocks()
        {
            // The list is new, but the records in it are the catalogue's own objects.
            return dockCatalogue.Values.ToList();
        }
    }
}
