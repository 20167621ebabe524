/*
 * Starts the portal window on an STA main thread with the first three command-line arguments.
 */
using System;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BaeminPortalWindow.ShowWindow(args[0], args[1], args[2]);
    }
}
