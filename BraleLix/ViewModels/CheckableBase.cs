/*
 * Keeps a bool array as a single choice: CheckArray clears every other true entry, sets the
 * requested index and raises change notification for the named property so bound controls refresh.
 */
namespace BraleLix.ViewModels
{
    abstract class CheckableBase : ShareCode.Mvvm.Binding.NotifiableBase
    {
        /// <summary>
        /// An index of -1 clears all entries and selects none. If the requested index is already
        /// true, the method returns at once with no notification and leaves later true entries as
        /// they are.
        /// </summary>
        protected void CheckArray(string propName, bool[] array, int index = -1)
        {
            bool hasRaised = false;

            for (int i = 0; i < array.Length; ++i)
            {
                if (array[i])
                {
                    // if index be checked, just return
                    if (index == i)
                    {
                        return;
                    }
                    else
                    {
                        array[i] = false;

                        hasRaised = true;
                    }
                }
            }

            // check previous checked index
            if (hasRaised && !string.IsNullOrWhiteSpace(propName))
            {
                OnPropertyChanged(propName);
            }

            // check new index
            if (index >= 0)
            {
                array[index] = true;

                if (!string.IsNullOrWhiteSpace(propName))
                {
                    OnPropertyChanged(propName);
                }
            }
        }
    }
}
