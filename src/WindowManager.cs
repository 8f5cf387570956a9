/*
 * Keeps, for each launched program, the list of its windows worth capturing. RunWindowManager
 * loops until run is cleared, and every 100 ms it adds entries for programs started since the last
 * pass. It then enumerates all top-level windows and keeps those owned by a tracked program that
 * pass the class, style, child and caption checks. Finally it removes listed windows not accepted
 * in this pass. Inside the loop, changes are made while locking processWindows, the same object
 * RunMonitor locks when it reads the newest window.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace PrintiDTouch_TC
{
    static class WindowManager
    {
        private const int sleepDelay = 100;
        public static Thread windowManagerThread;
        /// <summary>
        /// Maps a process id to its accepted windows in the order they were found, so Last() gives
        /// the newest one still present.
        /// </summary>
        public static Dictionary<int, List<IntPtr>> processWindows;
        /// <summary>
        /// Checked once per pass, so the loop ends after finishing its current pass and sleep.
        /// </summary>
        public static bool run = true;

        //For GetWindowLongPtr()
        private enum GWL
        {
            GWL_WNDPROC = (-4),
            GWL_HINSTANCE = (-6),
            GWL_HWNDPARENT = (-8),
            GWL_STYLE = (-16),
            GWL_EXSTYLE = (-20),
            GWL_USERDATA = (-21),
            GWL_ID = (-12)
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        [DllImport("user32", EntryPoint = "EnumChildWindows")]
        private static extern bool EnumChildWindows(IntPtr window, EnumWindowsProc callback, int lParam);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        static extern bool EnumWindows(EnumWindowsProc enumFunc, int lParam);

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// Bound to the 32-bit GetWindowLong entry point; only the style is read through it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        static extern Int32 GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// TCConfiguration.thinClients must be set. Clients with a process at this point get
        /// entries at once, and later ones are added by the loop.
        /// </summary>
        public static void RunWindowManager()
        {
            processWindows = new Dictionary<int, List<IntPtr>>();
            foreach (var thinClient in TCConfiguration.thinClients)
            {
                if (thinClient.process != null && thinClient.process.Id != 0) processWindows.Add(thinClient.process.Id, new List<IntPtr>());
            }

            while (run == true)
            {
                for(int i = 0; i < TCConfiguration.thinClients.Count; i++)
                {
                    if(TCConfiguration.thinClients[i].process != null)
                    {
                        if (TCConfiguration.thinClients[i].process.Id != 0 && !processWindows.ContainsKey(TCConfiguration.thinClients[i].process.Id))
                        {
                            lock(processWindows)
                            {
                                processWindows[TCConfiguration.thinClients[i].process.Id] = new List<IntPtr>();
                            }
                        }
                    }
                }

                // Every window accepted in this pass, for all processes; used below to drop
                // windows that are gone or no longer pass.
                List<IntPtr> validWindows = new List<IntPtr>();

                EnumWindows(new EnumWindowsProc(delegate (IntPtr hWnd, int lParam)
                {
                    uint processId;
                    GetWindowThreadProcessId(hWnd, out processId);
                    // Windows of processes not in the dictionary are skipped without further
                    // calls.
                    if (processWindows.ContainsKey((int)processId))
                    {
                        var parent = GetParent(hWnd);
                        var style = GetWindowLongPtr(hWnd, (int)GWL.GWL_STYLE);
                        //Get the windows class
                        StringBuilder builder = new StringBuilder(101);
                        GetClassName(hWnd, builder, 100);

                        bool keepWindow = false;
                        // Ownerless shadow, tooltip and hint windows are rejected. With a parent,
                        // only class #32770 or a style with its top bit set is kept, and any other
                        // ownerless window is kept.
                        if (parent == IntPtr.Zero && builder.ToString() == "SysShadow")
                            keepWindow = false;
                        else if (parent == IntPtr.Zero && builder.ToString() == "tooltips_class32")
                            keepWindow = false;
                        else if (parent == IntPtr.Zero && builder.ToString() == "THintWindow")
                            keepWindow = false;
                        else if (parent != IntPtr.Zero && builder.ToString() == "#32770")
                            keepWindow = true;
                        else if (parent != IntPtr.Zero && (style & 0x80000000) != 0)
                            keepWindow = true;
                        else if (parent == IntPtr.Zero)
                            keepWindow = true;

                        if (keepWindow == false)
                            return true;

                        // Also requires a nonzero style with bit 0x10000000 set and bit 0x08000000
                        // clear.
                        if (style == 0 || ((style & 0x10000000) == 0) || ((style & 0x08000000) != 0)) //Filtrar frames invisiveis ja na captura 
                            return true;
                        int nChildren = 0;
                        // The callback returns false after the first child, which stops the
                        // enumeration, so nChildren is 0 or 1; windows without children are
                        // skipped.
                        EnumChildWindows(hWnd, new EnumWindowsProc(delegate (IntPtr hWndChild, int lParamChild)
                        {
                            nChildren++;
                            return false;
                        }), 0);
                        if (nChildren == 0)
                            return true;

                        // With a window name set, only the window with that caption is captured.
                        if (TCConfiguration.WindowName != "")
                        {
                            StringBuilder caption = new StringBuilder(256);
                            // Captions are cut to 255 characters, so a longer name never matches.
                            GetWindowText(hWnd, caption, caption.Capacity);
                            if (caption.ToString() != TCConfiguration.WindowName)
                                return true;
                        }


                        validWindows.Add(hWnd);
                        // Checking first keeps each handle once per list; new handles go to the
                        // end.
                        if (!processWindows[(int)processId].Contains(hWnd))
                        {
                            lock (processWindows)
                            {
                                processWindows[(int)processId].Add(hWnd);
                            }
                        }
                    }
                    return true;
                }), 0);

                // i-- after RemoveAt makes the loop check the element that moved into slot i. For
                // example, removing slot 1 of [A, B, C] next checks C at slot 1.
                foreach(var list in processWindows)
                {
                    for(var i = 0; i < list.Value.Count; i++)
                    {
                        if (!validWindows.Contains(list.Value[i]))
                        {
                            lock (processWindows)
                            {
                                list.Value.RemoveAt(i);
                            }
                            i--;
                        }
                    }
                }

                Thread.Sleep(sleepDelay); //A cada 100 ms, pois nunca as janelas irao mudar mais rapido que isso e evita picos de cpu.
            }
        }
    }
}
