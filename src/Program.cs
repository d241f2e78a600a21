/*
 * Preinstalls each driver setup file named on the command line through DIFxAPI and turns the
 * results into an exit code. Main checks the arguments, then calls DriverPackagePreinstall once
 * per file and maps each return code to a Result. It collects one Result per file and returns the
 * worst of them. A missing file ends the run at once, and any exception becomes Result.Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace FensaZa.DriverInstall
{
    public class Program
    {
        #region DIFxAPI

        const int DRIVER_PACKAGE_REPAIR = 0x00000001;
        const int DRIVER_PACKAGE_SILENT = 0x00000002;
        const int DRIVER_PACKAGE_FORCE = 0x00000004;
        const int DRIVER_PACKAGE_ONLY_IF_DEVICE_PRESENT = 0x00000008;
        const int DRIVER_PACKAGE_LEGACY_MODE = 0x00000010;
        const int DRIVER_PACKAGE_DELETE_FILES = 0x00000020;

        /// <summary>
        /// These are Win32 error codes matched against the preinstall return value. An
        /// already-existing package counts as success.
        /// </summary>
        const int ERROR_SUCCESS = 0;
        const int ERROR_ACCESS_DENIED = 5;
        const int ERROR_ALREADY_EXISTS = 183;

        [DllImport("DIFxAPI.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int DriverPackagePreinstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags);

        [DllImport("DIFxAPI.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int DriverPackageGetPath([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, [MarshalAs(UnmanagedType.LPTStr)] string pDestInfPath, out int pNumOfChars);
        #endregion


        static int Main(string[] args)
        {
            int iRes = 0;
            // This first holds the last file's outcome and is then raised to the worst outcome in
            // rList.
            Result result = Result.Error;
            try
            {
                int Flags = DRIVER_PACKAGE_LEGACY_MODE;
                System.Console.WriteLine("DriverInstall at directory: {0}", Directory.GetCurrentDirectory());
                System.Console.WriteLine("64 bit OS     : {0}", Environment.Is64BitOperatingSystem);
                System.Console.WriteLine("64 bit Process: {0}", Environment.Is64BitProcess);
                if (args.Length < 1)
                {
                    System.Console.WriteLine("At least one argument needed");
                    return (int)Result.ArgumentNeeded;
                }
                var rList = new List<Result>();
                foreach(var argument in args)
                {
                    // The early return leaves packages from earlier arguments preinstalled and
                    // skips every later argument.
                    if (!File.Exists(argument))
                    {
                        System.Console.WriteLine("File {0} does not exist", argument);
                        return (int)Result.FileDoesNotExist;
                    }
                    System.Console.WriteLine("Installing device driver: {0}", argument);
                    // Only the legacy-mode flag is passed, and it is the same for every file.
                    iRes = DriverPackagePreinstall(argument, Flags);
                    // The code is printed as eight hex digits, so 183 shows as 000000B7.
                    System.Console.WriteLine("DriverPackagePreinstall returns {0:X8}", iRes);
                    switch (iRes)
                    {
                        case ERROR_SUCCESS:
                            System.Console.WriteLine("Device driver installation succeeded");
                            result = Result.Success;
                            break;
                        case ERROR_ALREADY_EXISTS:
                            System.Console.WriteLine("Device driver already installed");
                            result = Result.Success;
                            break;
                        case ERROR_ACCESS_DENIED:
                            System.Console.WriteLine("Access denied, administrator rights needed");
                            result= Result.AccessDenied;
                            break;
                        default:
                            System.Console.WriteLine("DriverPackagePreinstall error {0:X8}", iRes);
                            result= Result.Error;
                            break;
                    }
                    rList.Add(result);
                }
                foreach(var actResult in rList)
                {
                    // This works because Result members are declared from best to worst. For
                    // example, {Success, AccessDenied, Success} yields AccessDenied, exit code 4.
                    if(actResult>result)
                    {
                        result = actResult;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to load DIFxAPI.dll also lands here, because .NET raises it as an
                // exception at the first call.
                System.Console.WriteLine("Exception during device driver installation:\n {0}", ex.Message);
                result = Result.Error;
            }
            return (int)result;
        }
        /// <summary>
        /// Each member's value is the process exit code, from 0 (Success) to 5 (Error). Reordering
        /// or inserting members changes both the exit codes and the worst-result comparison.
        /// </summary>
        enum Result
        {
            Success,
            AlreadyInstalled,
            ArgumentNeeded,
            FileDoesNotExist,
            AccessDenied,
            Error
        };
    }
}
