/*
 * If a control has no window handle yet, WaitForHandleCreated takes the control's monitor and
 * subscribes a handler. When the handle is created, the handler releases the monitor and
 * unsubscribes itself. A control that already has a handle is left untouched.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Green.DbTools
{    
    public static class ThreadHelper
    {
        public static void WaitForHandleCreated(Control control)
        {
            if (!control.IsHandleCreated)
            {
                control.HandleCreated += new EventHandler(HandleCreated);
                Monitor.Enter(control);
            }
        }

        static void HandleCreated(object sender, EventArgs e)
        {
            Monitor.Exit(sender);
            (sender as Control).HandleCreated -= new EventHandler(HandleCreated);
        }
    }
}
