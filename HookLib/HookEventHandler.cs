/*
 * Declares the callback signature for events that carry HookEventArgs.
 */
namespace HookLib
{
    public delegate void HookEventHandler(object sender, HookEventArgs e);
}
