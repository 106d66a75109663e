/*
 * Keeps a fixed in-memory catalog of products and, for a work area, reads and rewrites a small XML
 * config file in that product's config folder. CheckSetControlFlag keeps only work areas whose
 * product is in the catalog, is under updater control and is not custom. SetControlFlag and
 * SetConfigProperties then follow the same read-modify-write path: build the folder from
 * WorkArea.URI plus Product.RelConfigPath, create it if missing, load with GetProductConfig,
 * change fields, and write back with SaveProductConfig. Load and save both run inside an
 * interprocess lock keyed on this class's full name, so separate processes take turns on the file.
 * Turning the flag on also stops two updater processes by name.
 */
using Calnenia.Updater.Libs.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

namespace Calnenia.Updater.Libs.Applications
{
    public class ProductsManager
    {
        /// <summary>
        /// Static catalog shared by every lookup in this class; all matching is by Name, never by
        /// ID or Alias, and a product counts as controlled only when UpdaterControl is true,
        /// whether or not it has a ProductFamily.
        /// </summary>
        private static List<Product> _Products = new List<Product>()
        {
            new Product()
            {
                ID = "437AE3D3-2748-4359-821D-19855472F7D7",
                Alias = "PylonPlatform",
                Name = "Pylon Platform",
                ProductFamily = "PylonPlatform",
                UpdaterControl = true
            },
            new Product()
            {
                ID = "851E0695-BE37-48E1-8A28-700B4B710F88",
                Alias = "PylonFarmakon",
                Name = "Pylon Farmakon",
                ProductFamily = "PylonPlatform",
                UpdaterControl = true
            },
            new Product()
            {
                ID = "5902BDFA-5A45-4F21-8215-86FD6843C37A",
                Alias = "PylonWMS",
                Name = "Pylon WMS",
                ProductFamily = "PylonPlatform",
                UpdaterControl = true
            },
            new Product()
            {
                ID = "DF4BC526-7772-4962-8A8C-C408C6C70247",
                Alias = "PylonRomania",
                Name = "Pylon ERP Hybrid Romania",
                ProductFamily = "PylonPlatform",
                UpdaterControl = true
            },
            new Product()
            {
                ID = "80415161-B5CE-46E4-AFC5-F443C91C0809",
                Alias = "PylonShop",
                Name = "Pylon Shop",
                UpdaterControl = false
            },
            new Product()
            {
                ID = "86BB40DC-346A-4FBE-BF4C-8F6DA63D1DBD",
                Alias = "PylonShopSuite",
                Name = "Pylon Shop Suite",
                UpdaterControl = false
            },
            new Product()
            {
                ID = "3F56DC9B-947A-4164-8C99-99DC2C7D33F7",
                Alias = "PylonAccounting",
                Name = "Pylon Accounting Suite",
                UpdaterControl = false
            },
            new Product()
            {
                ID = "F7ED7A64-AEB4-4BC3-A09B-B299B0A1C282",
                Alias = "PylonAutoService",
                Name = "Pylon Auto Service",
                ProductFamily = "PylonPlatform",
                UpdaterControl = true
            },
            new Product()
            {
                ID = "1F8C2410-80F4-43B9-94C9-027C12385699",
                Alias = "PylonAutoMotoCube",
                Name = "Pylon Auto Moto Cube",
                ProductFamily = "PylonPlatform",
                UpdaterControl = true
            },
            new Product()
            {
                ID = "C06AD2F8-383A-4385-9227-76C6B995188C",
                Alias = "Bradanor",
                Name = "ShopGuard",
                ProductFamily = "PylonPlatform",
                UpdaterControl = true
            }
        };

        /// <summary>
        /// Base name of the config file inside each product folder; GetControlFileName appends
        /// ".cfg" to it.
        /// </summary>
        private const string CONTROLFLAG_FILENAME = "dc7b0656-fafe-423a-af9a-924e2d38dfdc";

        #region Statics

        /// <summary>
        /// Returns every catalog Name in declaration order, including products that are not under
        /// updater control.
        /// </summary>
        public static List<string> GetRegisteredProducts()
        {
            return _Products.Select(x => x.Name).ToList();
        }

        #endregion

        #region Class properties

        /// <summary>
        /// Rebuilt from the catalog on every access: the Names of the products whose UpdaterControl
        /// is true.
        /// </summary>
        protected static List<string> ControlledProducts
        {
            get
            {
                return _Products
                    .Where(x => x.UpdaterControl)
                    .Select(x => x.Name).ToList();
            }
        }

        #endregion

        #region Interface

        /// <summary>
        /// Does nothing for a null work area, for a product name that is not among the controlled
        /// Names, or for a custom work area; otherwise it finds the catalog entry by name and
        /// passes it to SetControlFlag.
        /// </summary>
        public static void CheckSetControlFlag(WorkArea workArea, bool flag)
        {
            if (workArea == null || !ControlledProducts.Contains(workArea.ProductName))
                return;

            if (workArea.IsCustom)
                return;

            // This lookup cannot return null, because the name has already passed the
            // controlled-products check above.
            SetControlFlag(_Products.FirstOrDefault(x => x.Name == workArea.ProductName), workArea, flag);
        }

        /// <summary>
        /// Exact, case-sensitive match on Name; returns null when no catalog entry has that name.
        /// </summary>
        public static Product GetProductByName(string name)
        {
            return _Products.FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Neither product nor workArea is checked for null here, so callers must pass real
        /// objects; CheckSetControlFlag does that filtering before it calls this method.
        /// </summary>
        public static void SetControlFlag(Product product, WorkArea workArea, bool flag)
        {
            string uri = Path.Combine(workArea.URI, product.RelConfigPath);

            if (!Directory.Exists(uri))
                Directory.CreateDirectory(uri);

            var graph = GetProductConfig(uri);
            // Stores the bool as a short, so true becomes 1 and false becomes 0; the other fields
            // loaded from the file keep their values.
            graph.ControlFlag = Convert.ToInt16(flag);

            SaveProductConfig(uri, graph);

            // Only turning the flag on stops the updater processes, and turning it off leaves them
            // running; checkWindowHandle is false, so instances without a window are stopped too.
            if (flag)
            {
                KillProcess("Poseidon.UpdaterMonitor.exe", "Pylon Updater", false);
                KillProcess("Poseidon.UpdaterService.exe", "Poseidon Updater Service", false);
            }
        }

        /// <summary>
        /// Follows the same read-modify-write path as SetControlFlag but changes LastVersion and
        /// UpdateMode, leaving ControlFlag as it was loaded.
        /// </summary>
        public static void SetConfigProperties(Product product, WorkArea workArea, string version, short mode)
        {
            string uri = Path.Combine(workArea.URI, product.RelConfigPath);

            if (!Directory.Exists(uri))
                Directory.CreateDirectory(uri);

            var graph = GetProductConfig(uri);
            graph.LastVersion = version;
            graph.UpdateMode = mode;
            
            SaveProductConfig(uri, graph);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Never throws to the caller: a missing file, or any failure while reading, yields a new
        /// default ProductConfig. Reading first tries the older ProductControl shape and falls back
        /// to ProductConfig when that attempt fails.
        /// </summary>
        private static ProductConfig GetProductConfig(string dirUri)
        {
            return UpdaterConfigFactory.InterprocessLock<ProductConfig>(typeof(ProductsManager).FullName, () =>
            {
                try
                {
                    string filename = GetControlFileName(dirUri);

                    if (File.Exists(filename))
                    {
                        try
                        {
                            //This is temporary to support previous version
                            var ser = new XmlSerializer(typeof(ProductControl));
                            using (var reader = new StreamReader(filename))
                            {
                                var graph = (ProductControl)ser.Deserialize(reader);
                                // When the file parses as the older shape, only ControlFlag is
                                // carried into a fresh ProductConfig; LastVersion and UpdateMode
                                // stay at their defaults.
                                return new ProductConfig() { ControlFlag = graph.ControlFlag };
                            }
                        }
                        catch (Exception ex)
                        {
                            // Reaching this point means the file is not in the older shape, so
                            // reading continues below with the ProductConfig serializer.
                            Logger.Info("ProductControl object is obsolete. Trying to deserialize ProductConfig object");
                        }

                        var serializer = new XmlSerializer(typeof(ProductConfig));
                        ProductConfig productGraph = null;

                        using (var reader = new StreamReader(filename))
                        {
                            productGraph = (ProductConfig)serializer.Deserialize(reader);
                        }

                        return productGraph;
                    }
                    else
                    {
                        return new ProductConfig();
                    }
                }
                catch (Exception)
                {
                    return new ProductConfig();
                }
            });
        }

        /// <summary>
        /// Replaces the whole file under the same lock name as GetProductConfig, so a load in one
        /// process and a save in another do not interleave; unlike loading, errors here reach the
        /// caller.
        /// </summary>
        private static void SaveProductConfig(string dirUri, ProductConfig graph)
        {
            UpdaterConfigFactory.InterprocessLock(typeof(ProductsManager).FullName, () =>
            {
                
                string filename = GetControlFileName(dirUri);

                var serializer = new XmlSerializer(typeof(ProductConfig));
                using (var writer = new StreamWriter(filename))
                {
                    serializer.Serialize(writer, graph);
                }
            });
        }

        static string GetControlFileName(string uri)
        {
            // Gives the folder path joined with the constant base name plus ".cfg", so each
            // product folder holds exactly one such file.
            return Path.Combine(uri, CONTROLFLAG_FILENAME + ".cfg");
        }

        /// <summary>
        /// Stops every running process whose name equals exeName without its ".exe" suffix and
        /// writes progress to the console. Returns true when at least one match was found, even if
        /// Kill failed for it; errors are printed and never thrown.
        /// </summary>
        static bool KillProcess(string exeName, string description, bool checkWindowHandle)
        {
            bool found = false;

            Console.WriteLine();
            Console.WriteLine(description + ",   CHECKING");
            System.Threading.Thread.Sleep(200);
            try
            {
                // Cuts off the last four characters, so "App.exe" becomes "App"; a name shorter
                // than four characters throws here, and the outer catch prints the error.
                Process[] processes = Process.GetProcessesByName(exeName.Substring(0, (exeName.Length - ".exe".Length)));

                if (checkWindowHandle)
                {
                    // When requested, keeps only the processes that have a main window handle.
                    processes = processes.Where(p => p.MainWindowHandle != IntPtr.Zero).ToArray();
                }

                int count = 0;

                foreach (Process process in processes)
                {
                    try
                    {
                        try
                        {
                            // found is set before Kill runs, so a match that cannot be killed
                            // still makes the method return true.
                            found = true;
                            count++;
                            Console.WriteLine(description + "(" + count.ToString() + "),   RUNNING");
                            process.Kill();
                            Console.WriteLine(description + "(" + count.ToString() + "),   KILLED");
                            // Pauses briefly after each kill before moving on to the next process.
                            System.Threading.Thread.Sleep(200);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            if (!found)
            {
                Console.WriteLine(description + ",   NOT RUNNING");
            }
            else
            {
                Console.WriteLine();
            }

            return found;
        }

        #endregion
    }

    /// <summary>
    /// Catalog entry; the catalog initializers never set RelConfigPath, so every product uses the
    /// constructor's default.
    /// </summary>
    public class Product
    {
        public string ID { get; set; }

        public string Alias { get; set; }

        public string Name { get; set; }

        public string ProductFamily { get; set; }

        public bool UpdaterControl { get; set; }

        public string RelConfigPath { get; set; }

        public Product()
        {
            // Builds a four-level folder path relative to the work area root, which SetControlFlag
            // and SetConfigProperties later join with WorkArea.URI.
            RelConfigPath = Path.Combine("Storage", "Global", "Config", "CalneniaUpdater");
        }
    }
}
