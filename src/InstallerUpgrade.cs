/*
 * Judges whether a package may proceed over what Windows has registered, and reads installer logs
 * to tell whether a failed upgrade stopped on the old product's missing source. DescribeConflict
 * compares MSI versions and product codes. It returns a message only when installation must stop,
 * using PublishedVersions to name a known installed build. MissingSource decides from the exit
 * code and, for 1603, from a line-by-line state machine over the log. Its path overload reads the
 * file and turns read errors into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PerceptionInstaller
{
    internal static class InstallerUpgrade
    {
        /// <summary>
        /// Maps a product code plus an exact MSI version string to a readable label. A match needs
        /// both, so an unlisted pair falls back to the raw version in messages.
        /// </summary>
        private static readonly PublishedVersion[] PublishedVersions = new[]
        {
            new PublishedVersion("1.8.20261031.1", "{06C6AF85-C24E-45EE-BDEF-5070D7EBBEA1}", "1.8.1038"),
            new PublishedVersion("1.8.20261031.2", "{F25BCC2F-239C-44C0-911C-1D944E8D31D6}", "1.8.1039"),
            new PublishedVersion("1.8.20261031.3", "{E0B352DF-8F82-4EB0-B48F-11C63E82EA9E}", "1.8.1040"),
            new PublishedVersion("1.8.20261101", "{FA14977A-DB66-4BF5-ABEC-D5186B07AEB1}", "1.8.1041"),
            new PublishedVersion("1.8.20261101.1", "{D2D689CB-0D7A-49C7-AA38-C9B9489F9783}", "1.8.1042"),
            new PublishedVersion("1.8.20261101.2", "{6FFBAC16-41CF-448E-BD31-A2DCDD70ADC8}", "1.8.1043"),
            new PublishedVersion("1.8.20261102", "{97C54094-EBC2-449C-A708-680AE8465AC9}", "1.8.1045"),
            new PublishedVersion("1.8.20261104", "{3FBE6AB1-1F78-42DC-BFB7-FBC0EFDCE7AB}", "1.8.1046"),
            new PublishedVersion("1.8.20261104.1", "{304B116E-05BA-49AE-8845-6D42056568AE}", "1.8.1047"),
            new PublishedVersion("1.8.20261105", "{9523B5E8-36C7-4D6B-92FA-491DCF4242EB}", "1.8.1048"),
            new PublishedVersion("1.8.20261106.2", "{6CCE7555-7FFF-4A0A-A191-6DB450205FB2}", "1.8.1049"),
            new PublishedVersion("1.8.20261109", "{93B2B7E5-DBBD-422F-B4B5-607163A7D3C2}", "1.8.1050"),
            new PublishedVersion("1.8.20261110", "{D32514E5-1C73-41FB-B602-B83975E12589}", "1.8.1051"),
            new PublishedVersion("1.8.20261114", "{CCDEF8EE-B068-4A83-B564-F1E44AD5C9DE}", "1.8.1052")
        };

        private sealed class PublishedVersion
        {
            internal readonly string Label;
            internal readonly string Code;
            internal readonly string Version;

            internal PublishedVersion(string label, string code, string version)
            {
                Label = label;
                Code = code;
                Version = version;
            }
        }

        internal static string DescribeConflict(MsiProductRegistration.Product installed, string packageLabel,
            string packageMsiVersion, string packageProductCode)
        {
            // No registration, or one not marked installed, leaves nothing to conflict with.
            if (installed == null || !installed.Installed)
            {
                return null;
            }

            Version installedVersion;
            Version packageVersion;
            if (!Version.TryParse(installed.Version, out installedVersion) ||
                !Version.TryParse(packageMsiVersion, out packageVersion))
            {
                return "无法确认已登记的版本。请使用官方安装包联系维护人员核对安装登记。";
            }

            bool sameProduct = string.Equals(installed.Code, packageProductCode, StringComparison.OrdinalIgnoreCase);
            // The same product code must carry the same version; a mismatch means the registration
            // and the package disagree.
            if (installedVersion != packageVersion && sameProduct)
            {
                return "Windows 已登记的版本与安装包标识不一致。请保留安装日志并联系维护人员。";
            }

            // Equal versions allow repair and a lower installed version allows upgrade: installed
            // 1.8.1050 with package 1.8.1052 returns null, while the reverse reaches the downgrade
            // message.
            if (installedVersion <= packageVersion)
            {
                return null;
            }

            string installedLabel = PublishedVersions
                .FirstOrDefault(version => string.Equals(version.Code, installed.Code, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(version.Version, installed.Version, StringComparison.Ordinal))?.Label
                ?? "Windows 安装版本 " + installed.Version;
            return "Windows 已登记知觉涌现 " + installedLabel + "，当前安装包是 " + packageLabel +
                   "。请使用与已登记版本相同或更新的官方安装包，在原目录修复或更新。";
        }

        internal static bool MissingSource(int exitCode, IEnumerable<string> lines, string oldProductCode)
        {
            Guid oldCode;
            // An unparseable old code returns false before the exit code is looked at, even for
            // 1612.
            if (!Guid.TryParse(oldProductCode, out oldCode))
            {
                return false;
            }

            if (exitCode == 1612)
            {
                return true;
            }

            if (exitCode != 1603)
            {
                return false;
            }

            // previousProductFound records that PREVIOUSPRODUCTS named the old code. The other
            // flags describe the current RemoveExistingProducts attempt and whether the old
            // product's section in it failed.
            bool previousProductFound = false, removingExistingProducts = false,
                removeExistingProductsCompleted = false, previousProductEntryFound = false, sourceResolutionFailed = false,
                nestedMaintenanceFailed = false;
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                // Both log forms are matched, before the window check, so a mention outside
                // RemoveExistingProducts still counts.
                if (Regex.IsMatch(line, @"\bPREVIOUSPRODUCTS (?:property\. Its value is '|= )" + Regex.Escape(oldProductCode) + @"(?:'|$)",
                    RegexOptions.IgnoreCase))
                {
                    previousProductFound = true;
                }

                // Each new RemoveExistingProducts action restarts the per-attempt state but keeps
                // previousProductFound.
                if (line.EndsWith("Doing action: RemoveExistingProducts", StringComparison.Ordinal))
                {
                    removingExistingProducts = true;
                    removeExistingProductsCompleted = false;
                    sourceResolutionFailed = false;
                    previousProductEntryFound = false;
                    nestedMaintenanceFailed = false;
                }

                if (!removingExistingProducts)
                {
                    continue;
                }

                Match productEntry = Regex.Match(line, @"^\s*\*+\s*Product:\s*(?<code>.*)$");
                if (productEntry.Success)
                {
                    // Any new product row ends the previous uninstall attempt. Only keep looking in
                    // the row containing the old product code.
                    removeExistingProductsCompleted = true;
                    // The captured code must equal the old code apart from case; trailing spaces
                    // were already trimmed from the line.
                    previousProductEntryFound = string.Equals(productEntry.Groups["code"].Value, oldProductCode, StringComparison.OrdinalIgnoreCase);
                    sourceResolutionFailed = false;
                }

                if (previousProductEntryFound)
                {
                    // Within the old product's section, a 1706 note or error arms the
                    // ResolveSource check. A later ResolveSource return of 3, in English or
                    // Chinese wording, or the nested engine returning 1612, marks the nested
                    // maintenance as failed.
                    if (Regex.IsMatch(line, @"\bNote: 1: 1706(?:\s|$)|\bError 1706\."))
                    {
                        sourceResolutionFailed = true;
                    }

                    if (line.EndsWith("MainEngineThread is returning 1612", StringComparison.Ordinal) ||
                        (sourceResolutionFailed && Regex.IsMatch(line, @"\bResolveSource[.。]\s*(?:Return value\s*3|返回值\s*(?:为\s*)?3)[.。]?$")))
                    {
                        nestedMaintenanceFailed = true;
                    }
                }

                // A 1714 note ending in 1612 counts inside the old product's section, or before
                // any product row once PREVIOUSPRODUCTS has named the old code.
                if (previousProductEntryFound || (!removeExistingProductsCompleted && previousProductFound))
                {
                    if (Regex.IsMatch(line, @"\bNote: 1: 1714 2: .+? 3: 1612\s*$"))
                    {
                        nestedMaintenanceFailed = true;
                    }
                }

                // The return value is a single digit. A 3 with a recorded nested failure is the
                // positive result, and any other return closes the window, so later lines need a
                // new RemoveExistingProducts.
                Match result = Regex.Match(line, @"\bRemoveExistingProducts[.。]\s*(?:Return value|返回值\s*(?:为)?)\s*(?<value>\d)[.。]?$");
                if (result.Success)
                {
                    if (result.Groups["value"].Value == "3" && nestedMaintenanceFailed)
                    {
                        return true;
                    }

                    removingExistingProducts = false;
                }
            }

            return false;
        }

        internal static bool MissingSource(int exitCode, string logPath, string oldProductCode)
        {
            if (exitCode == 1612)
            {
                // Delegating with no lines keeps the GUID check on the old code.
                return MissingSource(exitCode, Array.Empty<string>(), oldProductCode);
            }
            if (exitCode != 1603 || !File.Exists(logPath))
            {
                return false;
            }

            try
            {
                // File.ReadLines reads lazily, so read errors raised during the scan surface
                // inside this try and become false.
                return MissingSource(exitCode, File.ReadLines(logPath), oldProductCode);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
