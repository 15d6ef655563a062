/*
 * Holds the profiles of one feature and one console view model per profile. The constructor loads
 * the feature's profile settings, builds an id list that marks the active profile, creates a view
 * model per profile through the supplied factory and orders them by the id list. IFeatureContainer
 * lets callers handle consoles as plain objects, so Execute, Save and ApplyConsole find the target
 * console by reference comparison. Execute runs a profile and moves the active mark, Save writes
 * one console's profile, and SelecteConsole keeps at most one console selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using TorneNia;
using BraleLix.Models;
using UtilityLib;
using System.Diagnostics;

namespace BraleLix.ViewModels
{
    interface IFeatureContainer
    {
        bool Execute(object vm);

        bool Save(object vm);

        bool Restore(object vm);

        IReadOnlyList<object> Consoles { get; }

        object SelectedConsole { get; }

        void ApplyConsole(object vm);
    }

    class FeatureContainer<P, VM> : 
        ShareCode.Mvvm.Binding.NotifiableBase, 
        IFeatureContainer, 
        INotifyPropertyChanged
        where P : class, IProfile, ICloneable, new()
        where VM : ProfileConsoleBase<P>
    {
        private readonly ProfileManger<P> _profileManager;
        private readonly ProfileSettings<P> _profileSettings;

        /// <summary>
        /// Keyed by profile Id. Every Id in IdList needs an entry here, or the ordering loop in the
        /// constructor throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Guid, VM> _consoles;
        public IReadOnlyList<ProfileIdViewModel> IdList
        {
            get;
            private set;
        }

        private readonly List<object> _consolesInOrder;
        public IReadOnlyList<object> Consoles { get { return _consolesInOrder; } }

        private VM _selectedConsole;
        public object SelectedConsole
        {
            get { return _selectedConsole; }
            private set
            {
                if (_selectedConsole != value)
                {
                    _selectedConsole = value as VM;
                    OnPropertyChanged("SelectedConsole");
                    OnPropertyChanged("IsActivedConsole");
                }
            }
        }

        public FeatureContainer(ushort feature, Func<P, bool, VM> newFunc)
        {
            _profileManager = new ProfileManger<P>(feature);

            // get profile setting
            if (!_profileManager.GetProfileSettings(out _profileSettings))
            {
                // A container that fails to load settings is never built, so the other members can
                // rely on _profileSettings.
                throw new Exception("Failed to initial Profile Settings");
            }

            // fill Id List
            IdList = GenerateProfileIdList(_profileSettings.IdList, _profileSettings.ActiveId);

            // fill profile view models
            _consoles = GenerateProfileViewModels(_profileSettings.Profiles, (List<ProfileIdViewModel>)IdList, newFunc);
            
            // ordered Vms
            _consolesInOrder = new List<object>();
            // Consoles follows the settings' Id order rather than the dictionary's enumeration
            // order.
            foreach (var id in IdList)
            {
                _consolesInOrder.Add(_consoles[id.Id]);
            }

            // show selected profile console
            var index = ((List<ProfileIdViewModel>) IdList).FindIndex(id => id.Id == _profileSettings.ActiveId);
            // If the active Id is absent, FindIndex gives -1 and the first console is chosen. With
            // an empty list, index 0 is out of range and nothing is selected.
            SelecteConsole(index != -1 ? index : 0);
        }

        public void SelecteConsole(int index)
        {
            for (var i = 0; i < IdList.Count; ++i)
            {
                if (i != index)
                {
                    // just set the inactive vm to false
                    _consoles[IdList[i].Id].IsSelected = false;
                }
            }

            if (0 <= index && index < IdList.Count)
            {
                // select the index vm
                _consoles[IdList[index].Id].IsSelected = true;
                SelectedConsole = _consoles[IdList[index].Id];
            }
        }

        /// <summary>
        /// Sets CanApply false on the given console and true on all others; a null or unknown vm
        /// leaves every console applicable.
        /// </summary>
        public void ApplyConsole(object vm)
        {
            foreach (var console in _consoles)
            {
                console.Value.CanApply = (vm != console.Value);
            }
        }

        public bool Execute(object vm)
        {
            var result = false;

            try
            {
                // get the apply profile id
                var id = Guid.Empty;
                // An unmatched vm leaves id as Guid.Empty. The throw below is then caught and
                // traced, and Execute returns false.
                foreach (var c in _consoles)
                {
                    if (c.Value == vm)
                    {
                        id = c.Value.Profile.Id;
                        break;
                    }
                }

                if (id == Guid.Empty)
                {
                    throw new Exception("Failed to Execute");
                }

                _profileManager.RunProfile(id, true);
                // The active Id moves only after RunProfile returns without throwing, so a failed
                // run keeps the previous active profile and its IsActive marks.
                _profileSettings.ActiveId = id;

                // update IsActive
                foreach (var vmId in IdList)
                {
                    vmId.IsActive = (_profileSettings.ActiveId == vmId.Id);
                }

                result = true;
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
            }

            return result;
        }

        public bool Save(object vm)
        {
            var result = false;

            try
            {
                foreach (var c in _consoles)
                {
                    if (c.Value == vm)
                    {
                        c.Value.Save();

                        // The profile is fetched from the settings by the console's profile Id
                        // after Save. A false result from SetProfile returns false at once.
                        if(!_profileManager.SetProfile(_profileSettings.Profiles[c.Value.Profile.Id], true))
                        {
                            return result;
                        }
                    }
                }


                // A vm that matches no console also reaches this line, so Save returns true for
                // it.
                result = true;
            }
            catch (Exception ex)
            {
                TracingManager.WriteLine(TraceLevel.Warning, ex);
            }

            return result;
        }

        public bool Restore(object vm)
        {
            throw new NotImplementedException("Not support to restore");
        }

        #region private method
        /// <summary>
        /// Keeps the settings' Id order, which later fixes the Consoles order. IsActive is true
        /// only where an Id equals activedId.
        /// </summary>
        protected List<ProfileIdViewModel> GenerateProfileIdList(List<ProfileId> idList, Guid activedId)
        {
            var ids = new List<ProfileIdViewModel>();

            foreach (var id in idList)
            {
                ids.Add(new ProfileIdViewModel(id, (activedId == id.Id)));
            }

            return ids;
        }

        protected Dictionary<Guid, VM> GenerateProfileViewModels(
            IReadOnlyDictionary<Guid, P> profiles, List<ProfileIdViewModel> idList, Func<P, bool, VM> newFunc)
        {
            var vms = new Dictionary<Guid, VM>();

            foreach (var profile in profiles)
            {
                // find actived profile
                var i = idList.FindIndex(id => id.Id == profile.Key);

                // A profile key missing from idList gives index -1, and idList[-1] throws
                // ArgumentOutOfRangeException, so every profile needs a matching Id.
                vms[profile.Key] = newFunc(profile.Value, idList[i].IsActive);
            }

            return vms;
        }
        #endregion
    }
}
