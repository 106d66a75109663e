/*
 * A list of bindings between client work areas and repositories, filled through two helpers that
 * differ only in the binding kind and the repository alias. Each binding copies the work area's
 * alias, ID, product name and custom flag, and starts out active.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Calnenia.Updater.Libs.Configuration
{
    [Serializable]
    public class WorkAreaBindingsList : List<WorkAreaBinding>
    {
        /// <summary>
        /// Adds a Default WorkAreaBinding with the given values
        /// </summary>
        public void AddDefaultBinding(string repositoryAlias,WorkArea clientWorkArea,string machineName,bool runsOnServer,string updaterVersion)
        {
            AddBinding(repositoryAlias, clientWorkArea,WorkAreaBinding.KindEnum.Default,machineName,runsOnServer, updaterVersion);
        }

        /// <summary>
        /// Adds an Unknown WorkAreaBinding with the given clientWorkArea value
        /// </summary>
        public void AddUnknownBinding(WorkArea clientWorkArea, string machineName,bool runsOnServer, string updaterVersion)
        {
            AddBinding(null, clientWorkArea,WorkAreaBinding.KindEnum.Unknown,machineName,runsOnServer, updaterVersion);
        }

        /// <summary>
        /// clientWorkArea must not be null, because its Alias, ID and IsCustom are read directly.
        /// An Unknown binding has a null RepositoryAlias. SaveSubSystems later reads
        /// ClientWorkAreaID to find the repository previously bound to a work area.
        /// </summary>
        private void AddBinding(string repositoryAlias, WorkArea clientWorkArea, WorkAreaBinding.KindEnum kind,string machineName,bool runsOnServer, string updaterVersion)
        {
            WorkAreaBinding binding = new WorkAreaBinding
            {
                Kind = kind,
                ProductName = clientWorkArea?.ProductName,
                RepositoryAlias = repositoryAlias,
                ClientWorkAreaAlias = clientWorkArea.Alias,
                ClientWorkAreaID = clientWorkArea.ID,
                ClientWorkAreaCustom = clientWorkArea.IsCustom,
                MachineName = machineName,
                Active = true,
                RunsOnServer = runsOnServer,
                ClientUpdaterVersion = updaterVersion
            };

            this.Add(binding);
        }
    }
}
