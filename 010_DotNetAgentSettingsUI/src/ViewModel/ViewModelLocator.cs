/*
 * Keeps one static list of ConfigViewModel instances shared by all callers, addressed by position.
 * GetCurrentConfigViewModel returns the instance at an index (CurrentIndex by default), creating
 * and inserting one when the list is too short; AddConfigViewModel appends, and GetConfigModel
 * returns the Model of the indexed instance.
 */
using DotNetAgent.SettingsUI.Model;
using System.Collections.Generic;
using System.ServiceProcess;
using DotNetAgent.Util.Models;
using DotNetAgent.SettingsUI.Utilities;
using WebServerManager;

namespace DotNetAgent.SettingsUI.ViewModel
{
    /// <summary>
    /// View model locator for General Settings
    /// </summary>
    public class ViewModelLocator
    {
        #region Public Property

        /// <summary>
        /// Gets or sets  CurrentIndex
        /// </summary>
        public static int CurrentIndex { get; set; }

        /// <summary>
        /// Gets or sets  GetCurrentConfigViewModel
        /// </summary>
        public static ConfigViewModel GetCurrentConfigViewModel(int index = -1)
        {
            // Any negative index, including the default -1, means CurrentIndex.
            if (index < 0)
            {
                index = CurrentIndex;
            }
            ConfigViewModel configViewModel;
            if (configViewModelInstance.Count > index)
            {
                configViewModel = configViewModelInstance[index];
            }
            else
            {
                // Insert succeeds only when index equals Count, so requesting 0, 1, 2 in order
                // fills the list; a larger gap makes List.Insert throw
                // ArgumentOutOfRangeException.
                configViewModel = new ConfigViewModel();
                configViewModelInstance.Insert(index, configViewModel);
            }
            return configViewModel;
        }

        /// <summary>
        /// Add  ConfigViewModel
        /// </summary>
        public static void AddConfigViewModel(ConfigViewModel configViewModel)
        {
            // A null argument is ignored and the list is unchanged.
            if (configViewModel != null)
            {
                configViewModelInstance.Add(configViewModel);
            }
        }


        /// <summary>
        /// Gets or sets  CurretConfigViewModel
        /// </summary>
        public static ConfigViewModel CurrentConfigViewModel
        {
            get
            {
                return GetCurrentConfigViewModel(CurrentIndex);
            }
        }

        /// <summary>
        /// Gets ConfigModel
        /// </summary>
        /// <returns>ConfigModel</returns>
        public static ConfigModel GetConfigModel(int index=-1)
        {
            // Only an index above Count returns null; an index equal to Count creates and stores a
            // new instance, and -1 falls through to CurrentIndex.
            if (index > configViewModelInstance.Count)
                return null;

            var item = GetCurrentConfigViewModel(index);
            return item != null ? item.Model : null;
        }


        #endregion

        #region Private Variable    

        /// <summary>
        /// Private variable for ConfigViewModel list
        /// </summary>
        private static List<ConfigViewModel> configViewModelInstance = new List<ConfigViewModel>();

        #endregion

        #region Constructor
        /// <summary>
        /// Constructs ViewModelLocator
        /// </summary>
        public ViewModelLocator()
        {
            
        }


        #endregion
    }
}
