using System;

namespace HookLib
{
    /// <summary>
    /// Each condition is one bit, so conditions combine with bitwise OR.
    /// </summary>
    [Flags]
    public enum HookAccessCondition : uint
    {
        Name = 1U << 0,
        Folder = 1U << 1,
        Signer = 1U << 2,
        Version = 1U << 3,
        Platform = 1U << 4,
        Solution = 1U << 5, 
        All = Name | Folder | Signer | Version | Platform | Solution, 
    }

    public enum HookAccessConditionVersionOperator : uint
    {
        Equal, // equal to
        NotEqual, // not equal to
        Less, // less than
        Greater, // greater than
        LessEqual, // less than or equal to
        GreaterEqual, // greater than or equal to
        /// <summary>
        /// Size follows the last operator, so its value, 6, counts the operators.
        /// </summary>
        Size,
    }
}
