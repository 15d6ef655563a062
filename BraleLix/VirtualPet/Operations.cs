namespace BraleLix.VirtualPet
{
    /// <summary>
    /// The main window's operations, passed by number as OperationCommand's parameter.
    /// </summary>
    public enum Operations
    {
        Close = 0,
        Minimize = 1,
        AllowList = 2,
    }
}
