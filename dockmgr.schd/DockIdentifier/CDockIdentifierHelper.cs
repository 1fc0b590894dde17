/*
 * Keeps a catalogue of docks keyed by DockIdentifier and mirrors it to a JSON history file under
 * the machine-wide application data folder. The static constructor loads the file once, before the
 * class is first used. Every method that changes the catalogue first changes the in-memory
 * dictionary, then rewrites the whole file as an indented JSON array of its values. Callers read
 * the state through GetDocks.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using static DockManager___Task_Scheduler.DockIdentifier.CDockIdentifierHelper;

namespace DockManager___Task_Scheduler.DockIdentifier
{
    static class CDockIdentifierHelper
    {
        private const string FILE_NAME = "dm-dockattach-history.json";
        /// <summary>
        /// Folder that holds the history file; the static constructor creates it when the file is
        /// absent.
        /// </summary>
        private static string FILE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + @"\Evritra\DockManager\Config";
        public static string FULL_PATH { get; } = FILE_PATH + "\\" + FILE_NAME;

        /// <summary>
        /// One history record. LastUpdateOn is kept as a plain string and is never parsed here;
        /// UpdateFlag is the value the edit methods set.
        /// </summary>
        public class CDockIdentifier
        {
            public CDockIdentifier(string dockIdentifier, string fwVersion, string lastUpdateOn, bool updateFlag)
            {
                DockIdentifier = dockIdentifier;
                FirmwareVersion = fwVersion;
                LastUpdateOn = lastUpdateOn;
                UpdateFlag = updateFlag;
            }

            public string DockIdentifier { get; set; }
            public string FirmwareVersion { get; set; }
            public string LastUpdateOn { get; set; }
            public Boolean UpdateFlag { get; set; }
        }

        /// <summary>
        /// State shared by every method, keyed by DockIdentifier; each entry's key equals its
        /// record's DockIdentifier.
        /// </summary>
        private static Dictionary<string, CDockIdentifier> dockCatalogue { get; set; } = new Dictionary<string, CDockIdentifier>();
        /// <summary>
        /// One serializer serves loading and every write; the static constructor sets indented
        /// output before anything is written.
        /// </summary>
        private static JsonSerializer serializer { get; } = new JsonSerializer();
        /// <summary>
        /// Loads the history once, on first use of the class. An empty file gives an empty
        /// catalogue. Duplicate or null DockIdentifier values make ToDictionary throw, which
        /// surfaces as TypeInitializationException and leaves the class unusable in this process.
        /// A missing Config folder is created with the file.
        /// </summary>
        static CDockIdentifierHelper()
        {
            serializer.Formatting = Formatting.Indented;
            if (File.Exists(FULL_PATH))
            {
                using (StreamReader file = File.OpenText(FULL_PATH))
                {
                    var ret = serializer.Deserialize(file, typeof(List<CDockIdentifier>)) as List<CDockIdentifier>;
                    if (ret == null)
                    {
                        dockCatalogue = new Dictionary<string, CDockIdentifier>();
                        return;
                    }
                    dockCatalogue = ret.ToDictionary(dock => dock.DockIdentifier);
                }
            }
            else
            {
                Directory.CreateDirectory(FILE_PATH);
                // Creates an empty file and closes it at once, so the next start reads it and gets
                // an empty catalogue.
                using (File.Create(FULL_PATH))
                {
                    //Self Disposing
                    dockCatalogue = new Dictionary<string, CDockIdentifier>();
                }
            }
        }

        /**
         * MaintainInternalDictionary for live checks
         */

        public static void AddDock(params CDockIdentifier[] new_docks)
        {
            // New identifiers are added. For known ones, UpdateFlag and LastUpdateOn are always
            // overwritten, and FirmwareVersion only when the incoming value is not empty. A stored
            // '1.2' survives an incoming '', but an incoming null replaces it. The file is
            // rewritten after each dock, so the last write holds the full state.
            foreach (var dock in new_docks)
            {
                var id = dock.DockIdentifier;
                if (!dockCatalogue.ContainsKey(id))
                {
                    dockCatalogue.Add(dock.DockIdentifier, dock);
                }
                else
                {
                    if (dock.FirmwareVersion != string.Empty)
                    {
                        dockCatalogue[id].UpdateFlag = dock.UpdateFlag;
                        dockCatalogue[id].FirmwareVersion = dock.FirmwareVersion;
                        dockCatalogue[id].LastUpdateOn = dock.LastUpdateOn;
                    }
                    else
                    {
                        dockCatalogue[id].UpdateFlag = dock.UpdateFlag;
                        dockCatalogue[id].LastUpdateOn = dock.LastUpdateOn;
                    }
                }
                using (StreamWriter sw = File.CreateText(FULL_PATH))
                {
                    serializer.Serialize(sw, dockCatalogue.Values);
                }
            }
        }

        /// <summary>
        /// Sets UpdateFlag on each listed identifier that exists and ignores unknown ones. The file
        /// is rewritten once per match, or not at all when nothing matches.
        /// </summary>
        public static void EditDock(Boolean new_flag, params string[] dockID)
        {
            foreach(var dock in dockID)
            {
                if (dockCatalogue.ContainsKey(dock))
                {
                    dockCatalogue[dock].UpdateFlag = new_flag;
                    using (StreamWriter sw = File.CreateText(FULL_PATH))
                    {
                        serializer.Serialize(sw, dockCatalogue.Values);
                    }
                }
            }
        }

        /// <summary>
        /// Sets UpdateFlag on every entry and rewrites the file after each one. Changing record
        /// properties while enumerating Values is allowed because the dictionary itself is not
        /// modified. With an empty catalogue nothing is written and only the first message prints.
        /// </summary>
        public static void EditAllDock(Boolean new_flag)
        {
            Console.WriteLine("Editing dock to {0}..", new_flag);
            foreach (var dock in dockCatalogue.Values)
            {
                var dockID = dock.DockIdentifier;
                if (dockCatalogue.ContainsKey(dockID))
                {
                    dockCatalogue[dockID].UpdateFlag = new_flag;
                    using (StreamWriter sw = File.CreateText(FULL_PATH))
                    {
                        serializer.Serialize(sw, dockCatalogue.Values);
                        Console.WriteLine("Editing successful!");
                    }
                }
            }
        }

        /// <summary>
        /// Removes each listed identifier that exists and rewrites the file after each removal;
        /// unknown identifiers are skipped.
        /// </summary>
        public static void DeleteDock(params string[] dockID)
        {
            foreach (var dock in dockID)
            {
                if (dockCatalogue.ContainsKey(dock))
                {
                    dockCatalogue.Remove(dock);
                    using (StreamWriter sw = File.CreateText(FULL_PATH))
                    {
                        serializer.Serialize(sw, dockCatalogue.Values);
                    }
                }
            }
        }
        /// <summary>
        /// File.Create truncates the history to zero bytes; the static constructor reads such a
        /// file as an empty catalogue.
        /// </summary>
        public static void DeleteAllDock()
        {
            dockCatalogue = new Dictionary<string, CDockIdentifier>();
            File.Create(FULL_PATH).Dispose();
        }

        /// <summary>
        /// Returns a new list, so callers can change its membership without touching the catalogue,
        /// but the records in it are the same objects.
        /// </summary>
        public static List<CDockIdentifier> GetDocks()
        {
            return dockCatalogue.Values.ToList();
        }
    }
}
