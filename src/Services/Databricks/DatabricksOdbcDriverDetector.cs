/*
 * Finds an installed ODBC driver that the process can use to reach Databricks.
 * WindowsDatabricksOdbcRegistrationSource reads the ODBC driver registrations from the registry
 * view that matches the process bitness, reading the machine hive first and then the current
 * user's. It fills in each driver's version from the driver key, a vendor key or the driver file.
 * DatabricksOdbcDriverDetector keeps only the two accepted driver names, parses their version
 * text, keeps those at or above the minimum, and picks one. DatabricksOdbcDriverDetectionResult
 * carries the candidates, the chosen driver and a status message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ElroRia.Services.Databricks
{
    /// <summary>
    /// Holds one registered driver; VersionText is raw registry or file text and may be null, and
    /// DriverPath is null when the driver subkey is missing.
    /// </summary>
    public sealed class DatabricksOdbcDriverRegistration
    {
        public DatabricksOdbcDriverRegistration(string name, string versionText)
            : this(name, versionText, null)
        {
        }

        public DatabricksOdbcDriverRegistration(string name, string versionText, string driverPath)
        {
            Name = name;
            VersionText = versionText;
            DriverPath = driverPath;
        }

        public string Name
        {
            get;
            private set;
        }

        public string VersionText
        {
            get;
            private set;
        }

        public string DriverPath
        {
            get;
            private set;
        }
    }

    public sealed class WindowsDatabricksOdbcRegistrationSource : IDatabricksOdbcRegistrationSource
    {
        private const string OdbcInstallPath = @"SOFTWARE\ODBC\ODBCINST.INI";

        public IEnumerable<DatabricksOdbcDriverRegistration> GetRegisteredDrivers(bool is64BitProcess)
        {
            var results = new List<DatabricksOdbcDriverRegistration>();
            // Each registry view holds its own ODBC registrations, so the view follows the bitness
            // passed in.
            RegistryView view = is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32;

            // The machine hive is read first, so when both hives register the same name, the
            // grouping below keeps the machine-wide entry.
            ReadHive(RegistryHive.LocalMachine, view, results);
            ReadHive(RegistryHive.CurrentUser, view, results);

            return results
                .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Entries are appended to the shared list as they are found, so any added before a
        /// registry error stay in the result.
        /// </summary>
        private static void ReadHive(RegistryHive hive, RegistryView view, ICollection<DatabricksOdbcDriverRegistration> result)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey drivers = baseKey.OpenSubKey(OdbcInstallPath + @"\ODBC Drivers"))
                {
                    if (drivers == null)
                    {
                        return;
                    }

                    foreach (string name in DatabricksOdbcDriverDetector.SupportedDriverNames)
                    {
                        // The "ODBC Drivers" key holds one value per driver name; a name is
                        // examined further only if its value is "Installed", ignoring case and
                        // surrounding spaces.
                        string state = Convert.ToString(drivers.GetValue(name));
                        if (string.IsNullOrWhiteSpace(state) || !string.Equals(state.Trim(), "Installed", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        using (RegistryKey driver = baseKey.OpenSubKey(OdbcInstallPath + @"\" + name))
                        {
                            string driverPath = driver == null ? null : Convert.ToString(driver.GetValue("Driver"));
                            string version = driver == null ? null : Convert.ToString(driver.GetValue("Version"));

                            // Version sources are tried in order: the driver key, then the vendor
                            // key, then the driver file; the first non-blank value is used.
                            if (string.IsNullOrWhiteSpace(version))
                            {
                                version = ReadProductVersion(baseKey, name);
                            }
                            if (string.IsNullOrWhiteSpace(version))
                            {
                                version = ReadFileVersion(driverPath);
                            }

                            result.Add(new DatabricksOdbcDriverRegistration(name, version, driverPath));
                        }
                    }
                }
            }
            catch (Exception exception) when
                (exception is System.Security.SecurityException ||
                 exception is UnauthorizedAccessException ||
                 exception is IOException)
            {
                // Detection continues through any other registry hive and performs no other work.
            }
        }

        private static string ReadProductVersion(RegistryKey baseKey, string driverName)
        {
            // The current driver name maps to a vendor key named Databricks, and any other name,
            // here the legacy driver, maps to the other vendor key.
            string vendor = string.Equals(driverName, DatabricksOdbcDriverDetector.DatabricksDriverName, StringComparison.OrdinalIgnoreCase)
                ? "Databricks"
                : "Simba";

            try
            {
                using (RegistryKey vendorDriver = baseKey.OpenSubKey(@"SOFTWARE\" + vendor + @"\" + driverName))
                {
                    if (vendorDriver == null)
                    {
                        return null;
                    }

                    string version = Convert.ToString(vendorDriver.GetValue("Version"));
                    // ProductVersion is used when Version is blank.
                    return string.IsNullOrWhiteSpace(version) ? Convert.ToString(vendorDriver.GetValue("ProductVersion")) : version;
                }
            }
            catch (Exception exception) when
                (exception is System.Security.SecurityException ||
                 exception is UnauthorizedAccessException ||
                 exception is IOException)
            {
                return null;
            }
        }

        private static string ReadFileVersion(string driverPath)
        {
            if (string.IsNullOrWhiteSpace(driverPath))
            {
                return null;
            }

            try
            {
                // The registered path may be quoted or contain environment variables such as
                // %ProgramFiles%, so both are resolved before the file is checked.
                string expanded = Environment.ExpandEnvironmentVariables(driverPath.Trim().Trim('"'));
                if (!File.Exists(expanded))
                {
                    return null;
                }

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(expanded);
                // ProductVersion is preferred, and FileVersion is used when it is blank.
                return !string.IsNullOrWhiteSpace(info.ProductVersion) ? info.ProductVersion : info.FileVersion;
            }
            catch (Exception exception) when
                (exception is ArgumentException ||
                 exception is NotSupportedException ||
                 exception is System.Security.SecurityException ||
                 exception is UnauthorizedAccessException ||
                 exception is IOException)
            {
                return null;
            }
        }
    }

    public sealed class DatabricksOdbcDriverDetectionResult
    {
        internal DatabricksOdbcDriverDetectionResult(
            bool is64BitProcess,
            IList<DatabricksOdbcDriverRegistration> registeredDrivers,
            DatabricksOdbcDriverRegistration selectedDriver,
            Version selectedVersion,
            string message)
        {
            Is64BitProcess = is64BitProcess;
            // The list is copied, so later changes to the caller's list do not show through.
            RegisteredDrivers = new List<DatabricksOdbcDriverRegistration>(registeredDrivers).AsReadOnly();
            SelectedDriver = selectedDriver;
            SelectedVersion = selectedVersion;
            Message = message;
        }

        public bool Is64BitProcess
        {
            get;
            private set;
        }

        public string ProcessBitness
        {
            get
            {
                return Is64BitProcess ? "64-bit" : "32-bit";
            }
        }

        public IReadOnlyList<DatabricksOdbcDriverRegistration> RegisteredDrivers
        {
            get;
            private set;
        }

        /// <summary>
        /// True whenever any candidate is registered, even one whose version is unreadable or below
        /// the minimum; with IsSupported false this means the driver is installed but cannot be
        /// used.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                return RegisteredDrivers.Count > 0;
            }
        }

        public bool IsSupported
        {
            get
            {
                return SelectedDriver != null;
            }
        }

        public DatabricksOdbcDriverRegistration SelectedDriver
        {
            get;
            private set;
        }

        public string DriverName
        {
            get
            {
                return SelectedDriver == null ? null : SelectedDriver.Name;
            }
        }

        public Version SelectedVersion
        {
            get;
            private set;
        }

        public string Message
        {
            get;
            private set;
        }
    }

    public sealed class DatabricksOdbcDriverDetector
    {
        public const string DatabricksDriverName = "Databricks ODBC Driver";
        public const string LegacySimbaDriverName = "Simba Spark ODBC Driver";

        private static readonly string[] DriverNames = { DatabricksDriverName, LegacySimbaDriverName };
        private static readonly Regex VersionPattern = new Regex(
            @"(?<!\d)(?<major>\d+)\s*[\.,]\s*(?<minor>\d+)(?:\s*[\.,]\s*(?<build>\d+))?(?:\s*[\.,]\s*(?<revision>\d+))?",
            RegexOptions.CultureInvariant);

        private readonly IDatabricksOdbcRegistrationSource _source;

        public DatabricksOdbcDriverDetector()
            : this(new WindowsDatabricksOdbcRegistrationSource())
        {
        }

        public DatabricksOdbcDriverDetector(IDatabricksOdbcRegistrationSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            _source = source;
        }

        public static Version MinimumSupportedVersion
        {
            get
            {
                return new Version(2, 10, 0);
            }
        }

        /// <summary>
        /// Returns a copy, so the static name array cannot be changed through this property.
        /// </summary>
        public static IEnumerable<string> SupportedDriverNames
        {
            get
            {
                return (string[])DriverNames.Clone();
            }
        }

        public DatabricksOdbcDriverDetectionResult Detect()
        {
            bool is64BitProcess = Environment.Is64BitProcess;
            return Evaluate(_source.GetRegisteredDrivers(is64BitProcess), is64BitProcess);
        }

        /// <summary>
        /// Evaluates registrations supplied by the caller against the current process bitness,
        /// without using the registration source.
        /// </summary>
        public DatabricksOdbcDriverDetectionResult Detect(IEnumerable<DatabricksOdbcDriverRegistration> registrations)
        {
            return Evaluate(registrations, Environment.Is64BitProcess);
        }

        public static DatabricksOdbcDriverDetectionResult Evaluate(
            IEnumerable<DatabricksOdbcDriverRegistration> registrations,
            bool is64BitProcess)
        {
            // Null entries and names other than the two accepted ones are dropped; a null sequence
            // is treated as empty.
            var candidates = (registrations ?? Enumerable.Empty<DatabricksOdbcDriverRegistration>())
                .Where(item => item != null && IsDatabricksDriverName(item.Name))
                .ToList();

            var compatible = new List<KeyValuePair<DatabricksOdbcDriverRegistration, Version>>();
            foreach (DatabricksOdbcDriverRegistration candidate in candidates)
            {
                Version version;
                // Entries whose version text does not parse are left out of compatible but stay in
                // candidates, so they still count toward IsInstalled.
                if (TryParseVersion(candidate.VersionText, out version) && version.CompareTo(MinimumSupportedVersion) >= 0)
                {
                    compatible.Add(new KeyValuePair<DatabricksOdbcDriverRegistration, Version>(candidate, version));
                }
            }

            KeyValuePair<DatabricksOdbcDriverRegistration, Version> best = compatible
                .OrderByDescending(pair => string.Equals(pair.Key.Name, DatabricksDriverName, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(pair => pair.Value)
                .FirstOrDefault();

            // With no compatible pair, FirstOrDefault yields a default pair whose Key is null.
            if (best.Key != null)
            {
                return new DatabricksOdbcDriverDetectionResult(
                    is64BitProcess,
                    candidates,
                    best.Key,
                    best.Value,
                    best.Key.Name + " " + best.Value + " is ready for the " + (is64BitProcess ? "64-bit" : "32-bit") + " process.");
            }

            // Separates the case of no registration at all from registrations whose version failed
            // to parse or fell below the minimum.
            string message = candidates.Count == 0
                ? "No Databricks ODBC driver is registered for the " + (is64BitProcess ? "64-bit" : "32-bit") + " process."
                : "A Databricks ODBC driver is registered, but version " + MinimumSupportedVersion + " or newer is required.";

            return new DatabricksOdbcDriverDetectionResult(is64BitProcess, candidates, null, null, message);
        }

        public static bool IsDatabricksDriverName(string name)
        {
            return string.Equals(name, DatabricksDriverName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, LegacySimbaDriverName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryParseVersion(string value, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            Match match = VersionPattern.Match(value);
            if (!match.Success)
            {
                return false;
            }

            int major, minor;
            // A digit run too long for int fails TryParse, and then the whole parse fails.
            if (!int.TryParse(match.Groups["major"].Value, out major) || !int.TryParse(match.Groups["minor"].Value, out minor))
            {
                return false;
            }

            // A missing build or revision becomes 0.
            int build = 0;
            int revision = 0;
            if (match.Groups["build"].Success && !int.TryParse(match.Groups["build"].Value, out build))
            {
                return false;
            }
            if (match.Groups["revision"].Success && !int.TryParse(match.Groups["revision"].Value, out revision))
            {
                return false;
            }

            try
            {
                version = new Version(major, minor, build, revision);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                version = null;
                return false;
            }
        }
    }
}
