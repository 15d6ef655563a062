using TorneNia;
using ShareCode.Mvvm.Binding;
using System;

namespace BraleLix.ViewModels
{
    /// <summary>
    /// Wraps a ProfileId for binding. It exposes the Id as read-only, writes Name edits into the
    /// stored ProfileId with a notification, and keeps IsActive as a flag held only in this object.
    /// </summary>
    class ProfileIdViewModel : NotifiableBase
    {
        private bool _isActive;

        private ProfileId _id;

        public bool IsActive
        {
            get { return _isActive; }

            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged("IsActive");
                }
            }
        }

        public String Name
        {
            get { return _id.Name; }

            set
            {
                if (_id.Name != value)
                {
                    _id.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public Guid Id
        {
            get { return _id.Id; }
        }

        /// <summary>
        /// 初始化 ProfileIdViewModel 的新实例。
        /// </summary>
        /// <param name="id"></param>
        /// <param name="isActive"></param>
        public ProfileIdViewModel(ProfileId id, bool isActive)
        {
            _id = id;
            // The field starts false, so setting it through the property raises a notification
            // only when isActive is true.
            IsActive = isActive;
        }
    }
}
