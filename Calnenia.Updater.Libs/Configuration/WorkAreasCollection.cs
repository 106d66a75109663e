/*
 * Keeps the work-area list in step with the machine. GetFromRegistry reads one Setup work area
 * from each subkey of the updater's registry key. Load merges those entries into the list, adds
 * the updater's own Self entry and, for clients, creates a repository folder per alias, then
 * returns whether anything changed. GetPublicWorkAreas filters the list by the Public flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Calnenia.Updater.Libs.Classes;
using Microsoft.Win32;

namespace Calnenia.Updater.Libs.Configuration
{
    [Serializable]
    [XmlRoot("WorkAreasCollection")]
    public class WorkAreasCollection : List<WorkArea>
    {
        /// <summary>
        /// Instantiates the WorkAreasCollection class. 
        /// </summary>
        public WorkAreasCollection() { }

        /// <summary>
        /// Instantiates the WorkAreasCollection class using an initial collection of WorkAreas. 
        /// </summary>
        public WorkAreasCollection(IEnumerable<WorkArea> workAreas) : base(workAreas) { }

        /// <summary>
        /// Merges the registry work areas into this list and returns true when anything changed.
        /// Setup entries that are gone from the registry are removed. A User entry with the same
        /// URI as a registry entry becomes Setup. The Self entry for this updater is created if
        /// needed, and its version is synced with Calnenia.Updater.UI.exe.
        /// </summary>
        public bool Load(bool isClient)
        {
            WorkAreasCollection regWorkAreas = GetFromRegistry();

            var regWaIDs = regWorkAreas.Select(x => x.ID).ToList();
            // Only Setup entries are pruned; User and Self entries stay even when they have no
            // registry counterpart.
            var missingSetupIDs = this.Where(x => x.Origin == WorkArea.OriginEnum.Setup && !regWaIDs.Contains(x.ID)).Select(x=>x.ID).ToList();

            var isModified = RemoveAll(x => missingSetupIDs.Contains(x.ID)) > 0;

            foreach (var regWorkArea in regWorkAreas)
            {
                var workArea = this.FirstOrDefault(x => x.ID == regWorkArea.ID);
                if (workArea != null)
                {
                    // For an entry known by ID, only the version is taken from the registry; the
                    // stored alias, product name and URI are kept.
                    if(regWorkArea.Version != workArea.Version)
                    {
                        workArea.Version = regWorkArea.Version;
                        isModified = true;
                    }
                }
                else
                {
                    // For an unknown ID, looks for a non-Self entry at the same folder, ignoring
                    // trailing backslashes, so C:\App\ and C:\App match.
                    workArea = this.FirstOrDefault(x => x.Origin != WorkArea.OriginEnum.Self && x.URI.TrimEnd('\\') == regWorkArea.URI.TrimEnd('\\'));
                    if (workArea == null)
                    {
                        Add(regWorkArea);
                        isModified = true;
                    }
                    else
                    {
                        // A matching Setup entry with a different ID is left alone, and the
                        // registry entry is not added.
                        if(workArea.Origin == WorkArea.OriginEnum.User)
                        {
                            workArea.Origin = WorkArea.OriginEnum.Setup;
                            workArea.Version = regWorkArea.Version;
                            isModified = true;
                        }
                    }
                }
            }

            // The first Self entry found is used; one is created at the application base directory
            // when none exists.
            var selfWorkArea = this.FirstOrDefault(x => x.Origin == WorkArea.OriginEnum.Self);
            if (selfWorkArea == null)
            {
                selfWorkArea = new WorkArea
                {
                    Alias = "$eUpdater",
                    ID = Guid.NewGuid().ToString(),
                    Origin = WorkArea.OriginEnum.Self,
                    ProductName = "Calnenia Updater",
                    Public = true,
                    URI = AppDomain.CurrentDomain.BaseDirectory
                };

                Add(selfWorkArea);
                isModified = true;
            }

            var uiVersion = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calnenia.Updater.UI.exe"))?.ProductVersion;

            if (Helper.ParseVersion(uiVersion).CompareTo(Helper.ParseVersion(selfWorkArea.Version ?? "0.0.0.0")) != 0)
            {
                selfWorkArea.Version = uiVersion;
                isModified = true;
            }

            // Client mode only: creates a folder for each alias under the repository root. Only a
            // newly created Self folder is hidden, and creating any folder counts as a change.
            if (isClient)
            {
                foreach (var workArea in this)
                {
                    if (!Directory.Exists(Path.Combine(UpdaterConfigFactory.Instance.RepositoryRootPath, workArea.Alias)))
                    {
                        var folder = Directory.CreateDirectory(Path.Combine(UpdaterConfigFactory.Instance.RepositoryRootPath, workArea.Alias));

                        if (workArea.Origin == WorkArea.OriginEnum.Self)
                            folder.Attributes = FileAttributes.Hidden | FileAttributes.Directory;

                        isModified = true;
                    }
                }
            }

            return isModified;
        }

        /// <summary>
        /// Gets all local work areas from registry editor.
        /// </summary>
        public WorkAreasCollection GetFromRegistry()
        {
            var result = new WorkAreasCollection();

            // On a 64-bit OS the 64-bit view is opened explicitly, so a 32-bit process reads the
            // native key instead of the WOW6432Node redirect.
            var  registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                using (var updaterKey = hklm.OpenSubKey(@"Software\CalneniaNet\Updater", false))
                {
                    // A missing updater key yields an empty collection, which makes Load remove
                    // every Setup entry.
                    if (updaterKey != null)
                    {
                        foreach (var name in updaterKey.GetSubKeyNames())
                        {
                            // Opened for reading and disposed once read. A missing value becomes an
                            // empty string through Convert.ToString.
                            RegistryKey registryKey = updaterKey.OpenSubKey(name, RegistryKeyPermissionCheck.ReadSubTree);

                            // The registry ID replaces the GUID that a new WorkArea generates, so
                            // IDs stay stable from one load to the next.
                            result.Add(new WorkArea
                            {
                                ID = Convert.ToString(registryKey.GetValue("ID")),
                                Alias = Convert.ToString(registryKey.GetValue("Alias")),
                                ProductName = Convert.ToString(registryKey.GetValue("ProductName")),
                                Version = Convert.ToString(registryKey.GetValue("Version")),
                                URI = Convert.ToString(registryKey.GetValue("URI")),
                                Origin = WorkArea.OriginEnum.Setup
                            });
                            registryKey.Dispose();
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a new collection holding the same WorkArea objects, so edits made to them also
        /// show in this list.
        /// </summary>
        public WorkAreasCollection GetPublicWorkAreas()
        {
            return new WorkAreasCollection(this.Where(x => x.Public).ToList());
        }
    }
}
