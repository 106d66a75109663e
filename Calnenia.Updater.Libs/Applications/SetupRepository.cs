/*
 * Defines the XML-serializable records the updater keeps per repository and per product.
 * SetupRepository describes a repository by alias, product, location, last version, schedule, mode
 * and key, and resolves package file names for a version. ProductConfig and the older
 * ProductControl are the shapes stored in each product's config file. Custom repositories name
 * their packages by a pattern built from alias and version; other repositories are searched by the
 * version info stamped inside each file.
 */
using Calnenia.Updater.Libs.Configuration;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Calnenia.Updater.Libs.Classes;

namespace Calnenia.Updater.Libs.Applications
{
    public enum ProductClassificationEnum
    {
        Product,
        Custom,
        Updater
    };

    [Serializable]
    public class SetupRepository
    {
        #region Interface

        public enum ModeEnum
        {
            DownloadAndInstall,
            DownloadAndNotify,
            NotifyOnly,
            Manual
        };

        [XmlElement]
        public String Alias { get; set; }
        [XmlElement]
        public String ProductName { get; set; }
        [XmlElement]
        public String URI { get; set; }
        [XmlElement]
        public String LastVersion { get; set; }
        [XmlElement]
        public String LastVersionFile { get; set; }
        [XmlElement]
        public ProductClassificationEnum Classification { get; set; }
        [XmlElement]
        public TimeSettings TimeSettings { get; set; } = new TimeSettings();
        [XmlElement]
        public ModeEnum Mode { get; set; }
        [XmlElement]
        public String LicenseKey { get; set; }
        #endregion

        /// <summary>
        /// Custom repositories build the name from the alias, so alias "My App" with LastVersion
        /// "1.2" gives "My_App_v1.2.zip". Otherwise this returns the file-name part of
        /// LastVersionFile, or null when LastVersionFile is empty.
        /// </summary>
        public string GetLastVersionFileName()
        {
            if (Classification == ProductClassificationEnum.Custom)
            {
                return String.Concat(Alias.Replace(' ', '_'), "_v", LastVersion, ".zip");
            }

            if (string.IsNullOrEmpty(LastVersionFile))
            {
                return null;
            }

            return new FileInfo(LastVersionFile).Name;
        }

        /// <summary>
        /// For Custom, returns a path under RepositoryRootPath\alias using the same naming pattern,
        /// without checking that the file exists. Other kinds read the version info of every file
        /// in that folder and return the first whose ProductName equals productName and whose
        /// ProductVersion compares equal by Helper.CompareVersions; the result is null when the
        /// folder is missing or nothing matches.
        /// </summary>
        public static string GetFileNameByVersion(string repositoryAlias, string version, string productName, ProductClassificationEnum classification)
        {
            if (classification == ProductClassificationEnum.Custom)
            {
                return Path.Combine(UpdaterConfigFactory.Instance.RepositoryRootPath, repositoryAlias, repositoryAlias.Replace(' ', '_') + "_v" + version + ".zip");
            }
            else
            {
                string uri = Path.Combine(UpdaterConfigFactory.Instance.RepositoryRootPath, repositoryAlias);

                if (!Directory.Exists(uri))
                    return null;

                return Directory.GetFiles(uri)
                    .Select(x => new Tuple<string, FileVersionInfo>(x, FileVersionInfo.GetVersionInfo(x)))
                    .ToList()
                    .Where(x => x.Item2.ProductName == productName && Helper.CompareVersions(x.Item2.ProductVersion, version) == 0)
                    .FirstOrDefault()?.Item1;
            }
        }

        public string GetFileNameByVersion(string version)
        {
            return GetFileNameByVersion(Alias, version, ProductName, Classification);
        }


        /// <summary>
        /// For non-custom repositories LastVersionFile already holds the full path; custom ones
        /// join URI with the generated file name.
        /// </summary>
        public string GetLastVersionFilePath()
        {
            if (Classification != ProductClassificationEnum.Custom)
                return LastVersionFile;

            return Path.Combine(this.URI, this.GetLastVersionFileName());
        }
    }

    [Serializable]
    public class TimeSettings
    {
        [XmlElement]
        public bool ImmediateUpdate { get; set; } = true;
        [XmlElement]
        public DateTime? StartTime { get; set; }
        [XmlElement]
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Copies all three values; the DateTime? fields are value types, so the copy shares no
        /// state with the original.
        /// </summary>
        public TimeSettings ShallowCopy()
        {
            return this.MemberwiseClone() as TimeSettings;
        }
    }

    public class SetupRepositoryManager
    {
    }

    [Serializable]
    public class ProductConfig
    {
        [XmlElement]
        public short ControlFlag { get; set; }
        [XmlElement]
        public string LastVersion { get; set; }
        [XmlElement]
        public short UpdateMode { get; set; }
    }

    //Deprecated and open only to avoid exceptions
    [Serializable, Obsolete]
    public class ProductControl
    {
        [XmlElement]
        public Int16 ControlFlag { get; set; }
    }
}
