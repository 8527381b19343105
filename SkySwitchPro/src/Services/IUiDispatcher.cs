/*
 * Declares a UI dispatcher with an access check plus Invoke, BeginInvoke and Post.
 */
using System;

namespace SkySwitchPro.Services;

public interface IUiDispatcher
{
    bool CheckAccess();
    void Invoke(Action action);
    void BeginInvoke(Action action);
    void Post(Action action);
}
