/*
 * Starts the Windows Forms message loop with a new Form1 as main window.
 */
using System;
using System.Windows.Forms;

namespace OSGeo4WInterface
{
    static class Program
    {
        /// <summary>
        /// The WinForms UI thread must be single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
