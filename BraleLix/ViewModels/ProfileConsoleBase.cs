/*
 * Abstract base for view models that edit one profile, turning its property notifications into a
 * Changed event. Subclasses supply OnSave and OnRestore. Save and Restore run these under a lock
 * on the instance, set IsSaving or Ignore for the duration, and reset the flag in finally even if
 * the override throws. While Ignore is true, bindings still receive notifications but Changed is
 * not raised, so loading state in OnRestore does not count as an edit. The constructor calls
 * Restore, so OnRestore runs before the body of a subclass constructor has executed.
 */
using TorneNia;
using ShareCode.Mvvm.Communication;
using System;

namespace BraleLix.ViewModels
{
    /// <summary>
    /// 策略控制视图对象的抽象基类。
    /// </summary>
    /// <typeparam name="P">策略数据类型</typeparam>
    abstract class ProfileConsoleBase<P> : CheckableBase where P : class, IProfile, ICloneable, new()
    {
        /// <summary>
        /// 保存策略的事件。
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// 应用策略的事件。
        /// </summary>
        public event EventHandler Applied;

        #region Protected Fields

        /// <summary>
        /// 当前策略对象的引用。
        /// </summary>
        protected P _profile;

        #endregion Protected Fields

        #region Private Fields

        private bool _canApply = true;

        private bool _isChanged;

        private bool _isSelected;

        #endregion Private Fields

        #region Public Properties

        public string Id
        {
            // Id reads Profile.Id on every access, so it needs a non-null Profile.
            get { return Profile.Id.ToString(); }
        }

        /// <summary>
        /// 强制，普通（列表）策略 UI 更新时返回，不执行任何操作。
        /// </summary>
        public bool Ignore { get; protected set; }

        /// <summary>
        /// 获取该策略项是否处于选中状态。
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }

            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    // This calls the base implementation directly rather than the override below.
                    base.OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// 强制，运行中策略 UI 更新时返回，不执行任何操作。
        /// </summary>
        public bool IsSaving { get; protected set; }

        public bool CanApply
        {
            get { return _canApply; }

            set
            {
                if (_canApply != value)
                {
                    _canApply = value;
                    // This goes through the override, so it raises Changed unless Ignore is set.
                    OnPropertyChanged("CanApply");
                }
            }
        }

        /// <summary>
        /// 获取当前策略配置。
        /// </summary>
        public P Profile
        {
            get { return _profile; }

            protected set
            {
                if (_profile != value)
                {
                    _profile = value;
                    // Like IsSelected, this calls the base implementation directly rather than the
                    // override below.
                    base.OnPropertyChanged("Profile");
                }
            }
        }

        #endregion Public Properties

        #region Private Methods

        #region Protected Methods

        /// <summary>
        /// 文件的写入操作。
        /// </summary>
        protected abstract void OnSave();

        /// <summary>
        /// 文件的读取操作。
        /// </summary>
        protected abstract void OnRestore();

        #endregion Protected Methods

        #endregion Private Methods

        #region Public Methods

        public ProfileConsoleBase(P profile)
        {
            Profile = profile;
            Restore();
        }

        /// <summary>
        /// 保存策略的当前状态。
        /// </summary>
        public void Save()
        {
            // Save and Restore lock the same object, so on one instance they never run at the same
            // time.
            lock (this)
            {
                IsSaving = true;
                try
                {
                    OnSave();
                }
                finally
                {
                    IsSaving = false;
                }
            }
        }

        /// <summary>
        /// 恢复为策略的上一个保存状态。
        /// </summary>
        public void Restore()
        {
            lock (this)
            {
                // Ignore is set before OnRestore, so properties assigned while restoring do not
                // raise Changed.
                Ignore = true;
                try
                {
                    OnRestore();
                }
                finally
                {
                    Ignore = false;
                }
            }
        }

        #endregion Public Methods

        #region 绑定通知

        protected override void OnPropertyChanged(string propertyName)
        {
            // Changed is raised before the notification is passed on to the base class.
            if (!Ignore) OnChanged(EventArgs.Empty);
            base.OnPropertyChanged(propertyName);
        }

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!Ignore) OnChanged(EventArgs.Empty);
            base.OnPropertyChanged(e);
        }

        #region Event Actions

        protected virtual void OnChanged(EventArgs e)
        {
            Changed?.Invoke(this, e);
        }

        protected virtual void OnApplied(EventArgs e)
        {
            Applied?.Invoke(this, e);
        }

        #endregion Event Actions

        #endregion 绑定通知
    }
}
