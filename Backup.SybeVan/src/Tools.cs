/*
 * Finds the folders of installed Windows services by reading their image paths from the
 * local-machine registry, then uses those folders to locate an image-parsing tool named image.exe.
 * Each folder and the tool's name are looked up once and kept in static fields. The combined
 * backup folder prefers the first service's folder and falls back to the second. The tool search
 * tries the backup folder, then the image-manager folder, and otherwise keeps the bare file name.
 * The existence check depends on that lookup: if no file is found at the path, it runs the program
 * and accepts it when it exits within 30 seconds.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;

using log4net;
using Microsoft.Win32;

using Backup.Util;

[assembly: System.Security.SecurityRules(System.Security.SecurityRuleSet.Level2)]

#pragma warning disable 1591

namespace Backup.SybeVan {
public class Tools {
    private static readonly ILog _logger = LogManager.GetLogger(typeof(Tools));

    private static string _SPXFolder = null;
    private static string _ShadowProtectFolder = null;
    private static string _ImageManagerFolder = null;
    private static string _imageParser = null;
    private static bool? _imageVerifierExists = null;

    /// <summary>
    /// Trims quotes and spaces from both ends before wrapping, so a value quoted once is not quoted
    /// twice: ` "C:\a b" ` becomes `"C:\a b"`, while inner quotes are kept.
    /// </summary>
    public static String Quote(String text)
        { return String.Format("\"{0}\"", text.Trim(new char[]{'"', ' '})); }

    public static string SPXFolder {
        get {
            if (_SPXFolder == null) { _SPXFolder = ServicePath("SYSTEM\\CurrentControlSet\\Services\\SPXService"); }
            return _SPXFolder;
        }
    }

    public static string ShadowProtectFolder {
        get {
            if (_ShadowProtectFolder == null) { _ShadowProtectFolder = ServicePath("SYSTEM\\CurrentControlSet\\Services\\ShadowProtectSvc"); }
            return _ShadowProtectFolder;
        }
    }

    public static string SybeVanBackupFolder {
        get {
            if (!String.IsNullOrEmpty(SPXFolder)) { return SPXFolder; }
            else return ShadowProtectFolder;
        }
    }

    public static string ImageManagerFolder {
        get {
            if (_ImageManagerFolder == null) { _ImageManagerFolder = ServicePath("SYSTEM\\CurrentControlSet\\Services\\SybeVan ImageManager"); }
            return _ImageManagerFolder;
        }
    }

    private static string ServicePath(string serviceKey) {
        // Starts as "" rather than null so the lazy properties store a failed lookup and do not
        // query the registry again.
        var path = "";
        try {
            _logger.Debug( String.Format("Testing service key \"{0}\"", serviceKey));
            using (var baseKey = RegistryKeyEx.OpenBaseKey(RegistryHive.LocalMachine, Backup.Util.RegistryView.Default))
            using (var keySPX = baseKey.OpenSubKey(serviceKey)) {
                if (keySPX != null) {
                    _logger.Debug( String.Format("Key found. Query service image path."));
                    // Quotes are trimmed before taking the directory, so "\"C:\Prog\svc.exe\""
                    // yields C:\Prog; a missing ImagePath value makes ToString throw, and the
                    // catch below leaves the path empty.
                    path = System.IO.Path.GetDirectoryName(keySPX.GetValue("ImagePath").ToString().Trim(new char[]{'"', ' '}));
                }
            }
        }
        catch (Exception x) {
            _logger.Debug( String.Format("Exception thrown while examining service key \"{0}\"", serviceKey), x);
        }
        if (String.IsNullOrEmpty(path)) { _logger.Debug( String.Format("Service path for service key \"{0}\" is unavailable.", serviceKey)); }
        else { _logger.Info( String.Format("Service path for service key \"{0}\" is {1}.", serviceKey, path)); }

        return path;
    }

    public static string ImageVerifier {
        get {
            // The default is stored before the search, so after one read the value is never empty
            // and the search does not run again, even when no folder holds the tool.
            if (String.IsNullOrEmpty(_imageParser)) {
                _imageParser = "image.exe";
                _logger.Debug( String.Format("Retrieving name or path of image file parser. Assuming \"{0}\".", _imageParser));
                bool done = false;
                // The done flag stops the image-manager folder from replacing a tool already found
                // in the backup folder.
                if (!done && !String.IsNullOrEmpty(SybeVanBackupFolder)) {
                    string parser = Path.Combine(SybeVanBackupFolder, "image.exe");
                    if (File.Exists(parser)) {
                        _logger.Info( String.Format("Image parser \"{0}\" found.", parser));
                        _imageParser = parser;
                        done = true;
                    }
                    else { _logger.Debug( "SybeVan backup product detected but image tool is not available."); }
                }
                if (!done && !String.IsNullOrEmpty(ImageManagerFolder)) {
                    string parser = Path.Combine(ImageManagerFolder, "image.exe");
                    if (File.Exists(parser)) {
                        _logger.Info( String.Format("Image parser \"{0}\" found.", parser));
                        _imageParser = parser;
                        done = true;
                    }
                    else { _logger.Debug( "SybeVan backup product detected but image tool is not available."); }
                }
                if (!done) { _logger.Debug( "Tool image.exe not found in standard SybeVan folders."); }
            }
            return _imageParser;
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
    public static bool ImageVerifierExists {
        get {
            if (!_imageVerifierExists.HasValue) {
                _logger.Debug( String.Format("Validating existence of image parser \"{0}\".", _imageParser));
                // A bare "image.exe" is checked relative to the current directory; when it is not
                // there, starting the process lets Windows search the path.
                if (!File.Exists(ImageVerifier)) {
                    _logger.Debug( "Unable to locate image parser via pathname. Attempting to find on path.");
                    try {
                        _logger.Debug( "Attempting to invoke process.");
                        using(var p = new Process()) {
                            p.StartInfo.FileName = ImageVerifier;
                            // Shell execute must be off for the environment variables to be read
                            // and for CreateNoWindow to take effect.
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.CreateNoWindow = true;
                            StringDictionary dict = p.StartInfo.EnvironmentVariables;
                            // StringDictionary keys ignore case, so the "path" test and the "Path"
                            // lookup find the same entry.
                            if (dict.ContainsKey("path")) { _logger.Debug( String.Format("Path={0}", ((dict["Path"])))); }
                            p.Start();
                            // A program that is still running after 30000 ms is killed and counted
                            // as unavailable; one that exits in time counts as present, whatever
                            // its exit code.
                            if (p.WaitForExit(30000) == false) {
                                _logger.Warn( "Image parser failed to exit in a timely manner. Assuming unavailable.");
                                p.Kill();
                                _imageVerifierExists = false;
                            }
                            else {
                                _logger.Info( String.Format("Image parser location \"{0}\" validated.", _imageParser));
                                _imageVerifierExists = true;
                            }
                        }
                    }
                    catch(Exception x) {
                        _logger.Info( String.Format("Image parser location \"{0}\" not validated. Assuming unavailable.", _imageParser), x);
                        _imageVerifierExists = false;
                    }
                }
                else {
                    _logger.Info( String.Format("Image parser location \"{0}\" validated.", _imageParser));
                    _imageVerifierExists = true;
                }
            }
            // Each branch above sets the flag, so Value does not throw once the check has run.
            return _imageVerifierExists.Value;
        }
    }

}

}
