/*
 * Replaces a file in the program's own directory with another file there, stopping the process
 * that uses it first. If the first argument parses as an integer it is a process id and two file
 * suffixes follow; otherwise the first two arguments are the suffixes and the process is looked up
 * by the first one's name. The new file is then copied over the old one and deleted, and the old
 * file is started again when a trailing "restart" argument is given. Any exception is printed,
 * then the console waits for Enter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BraveVik.Renamer
{
    class Program
    {
        [DllImport("Kernel32", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetConsoleWindow")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "ShowWindow")]
        static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

        static void Main(string[] args)
        {
            try
            {
                // args[0] is read before any length check, so running with no arguments throws and
                // ends up in the catch.
                if (!int.TryParse(args[0], out var pid))
                {
                    // The pattern "*" + suffix matches any top-level file ending in that suffix;
                    // FirstOrDefault gives null when none matches, and File.Exists rejects that
                    // null below.
                    var oldFile = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*" + args[0], SearchOption.TopDirectoryOnly).FirstOrDefault();
                    var newFile = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*" + args[1], SearchOption.TopDirectoryOnly).FirstOrDefault();

                    if (!File.Exists(oldFile) || !File.Exists(newFile))
                    {
                        Console.WriteLine("Files not found...");
                        Console.WriteLine(oldFile);
                        Environment.Exit(0);
                    }

                    // A process name lacks the extension that the file suffix may carry.
                    var process = Process.GetProcessesByName(args[0]).FirstOrDefault() ?? Process.GetProcessesByName(Path.GetFileNameWithoutExtension(args[0])).FirstOrDefault();
                    if (process != null)
                    {
                        process.Kill();
                        process.WaitForExit();
                    }

                    // Copying with overwrite and then deleting the source moves the new file onto
                    // the old name.
                    File.Copy(newFile, oldFile, true);
                    File.Delete(newFile);

                    if (args.Length >= 3 && args[2].ToLower() == "restart")
                    {
                        Console.WriteLine("Restarting !");
                        Process.Start(oldFile)?.Dispose();
                    }

                    Console.WriteLine("Finished !");
                }
                else
                {
                    // A pid of 0 skips the kill step, so for example "0 app.exe app.new" only
                    // swaps the files.
                    if (pid != 0)
                    {
                        var process = Process.GetProcesses().FirstOrDefault(o => o.Id == pid);
                        if (process != null && !process.HasExited)
                        {
                            Console.WriteLine("Trying to close the Proccess...");
                            process.Kill();
                            process.WaitForExit();
                            process.Dispose();
                        }
                    }

                    var oldFile = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*" + args[1], SearchOption.TopDirectoryOnly).FirstOrDefault();
                    var newFile = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*" + args[2], SearchOption.TopDirectoryOnly).FirstOrDefault();


                    if (!File.Exists(oldFile) || !File.Exists(newFile))
                    {
                        Console.WriteLine("Files not found...");
                        Console.WriteLine(oldFile);
                        Environment.Exit(0);
                    }

                    File.Copy(newFile, oldFile, true);
                    File.Delete(newFile);

                    // Here the arguments are shifted by one, so "restart" is the fourth argument.
                    if (args.Length >= 4 && args[3].ToLower() == "restart")
                    {
                        Console.WriteLine("Restarting !");
                        Process.Start(oldFile)?.Dispose();
                    }

                    Console.WriteLine("Finished !");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // Waiting for Enter keeps the console open so the error can be read.
                Console.ReadLine();
            }
        }
    }
}
