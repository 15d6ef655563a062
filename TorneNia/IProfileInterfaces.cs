/*
 * Declares the profile contracts: a cloneable profile identified by a Guid, and a manager with
 * applied state, changed settings, and save and restore operations.
 */
using System;

namespace TorneNia
{

    public interface IProfile : ICloneable
    {
        Guid Id { get; }
    }


    public interface IProfileSettingsManager
    {
        bool IsApplied { get; set; }

        Object? ActivedProfile { get; }

        IProfileSettings ChangedProfile { get; }

        void SaveChanged();
        void SaveCurrent();
        void Restore();
    }


}
