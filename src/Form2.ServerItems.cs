/*
 * Turns server entries, given as string dictionaries, into WireGuard ServerItem objects, and works
 * out when each server expires. It also keeps the custom server selector in step with the
 * cmbServerSelect combo box, which holds the real selection. The rebuild method copies the combo's
 * items into the selector and selects the combo's current item again. The selection handler sends
 * a user's pick back to the combo by object reference. Two flags, _rebuildingServerSelector and
 * _syncingServerSelection, stop each of these paths from running again while it is already in
 * progress.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows.Forms;
using static VPNClient.Form2;

namespace VPNClient
{
    public partial class Form2 : Form
    {
        /// <summary>
        /// Reads "expiry_date" using the current culture's date parsing. A missing, blank or
        /// unparsable value gives null, so IsServerExpired falls through to its next source.
        /// </summary>
        private static DateTime? ParseServerExpiry(Dictionary<string, string> entry)
        {
            if (entry == null)
                return null;
            string expiryStr = null;
            DateTime expiryValue;
            if (entry.TryGetValue("expiry_date", out expiryStr) &&
                !string.IsNullOrWhiteSpace(expiryStr) &&
                DateTime.TryParse(expiryStr, out expiryValue))
            {
                return expiryValue;
            }
            return null;
        }

        /// <summary>
        /// Gives null unless "config" contains "[Interface]" in any letter case, so entries with no
        /// WireGuard config are dropped. The name is taken from "name", then "client_name", then
        /// the fixed "VPN WireGuard". ConfigId tries "config_id" before "id".
        /// </summary>
        private static ServerItem BuildWireGuardServerItem(Dictionary<string, string> entry)
        {
            if (entry == null)
                return null;
            string config = GetEntryValue(entry, "config");
            if (string.IsNullOrWhiteSpace(config))
                return null;
            if (config.IndexOf("[Interface]", StringComparison.OrdinalIgnoreCase) < 0)
                return null;

            string name = GetEntryValue(entry, "name");
            if (string.IsNullOrWhiteSpace(name))
                name = GetEntryValue(entry, "client_name");
            if (string.IsNullOrWhiteSpace(name))
                name = "VPN WireGuard";

            var serverItem = new ServerItem
            {
                Name = name,
                Config = config,
                ExpiryDate = ParseServerExpiry(entry),
                ConfigId = ParseEntryInt(entry, "config_id", "id"),
                ClientName = GetEntryValue(entry, "client_name"),
                ServerName = GetEntryValue(entry, "server_name"),
                TunnelAddress = GetEntryValue(entry, "tunnel_address"),
                PublicKey = GetEntryValue(entry, "public_key"),
                ConfigIndex = ParseEntryInt(entry, "config_index"),
                ClientExpireAt = ParseClientExpireAt(entry)
            };

            // Extract the client address and endpoint from the embedded configuration
            ApplyWireGuardIdentityFromConfig(serverItem);
            return serverItem;
        }

        private static void ApplyWireGuardIdentityFromConfig(ServerItem item)
        {
            if (item == null)
                return;
            try
            {
                var lines = (item.Config ?? "").Split('\n');
                foreach (var raw in lines)
                {
                    var line = (raw ?? "").Trim();
                    if (line.Length == 0) continue;
                    int eq = line.IndexOf('=');
                    // A line with no '=', such as a "[Peer]" section header, or a line that starts
                    // with '=' is skipped.
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var value = line.Substring(eq + 1).Trim();
                    if (value.Length == 0) continue;
                    if (key.Equals("Address", StringComparison.OrdinalIgnoreCase))
                    {
                        // may include "/32" — strip
                        int slash = value.IndexOf('/');
                        var ip = slash >= 0 ? value.Substring(0, slash) : value;
                        if (ip.Length > 0 && string.IsNullOrEmpty(item.ClientIp))
                            item.ClientIp = ip;
                    }
                    else if (key.Equals("Endpoint", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrEmpty(item.Endpoint))
                            item.Endpoint = value;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Never returns null. A null dictionary, a missing key and a null value all give "", so
        /// callers only need to check for blank strings.
        /// </summary>
        private static string GetEntryValue(Dictionary<string, string> entry, string key)
        {
            if (entry == null)
                return "";
            string value;
            return entry.TryGetValue(key, out value) ? (value ?? "") : "";
        }

        /// <summary>
        /// Tries the keys in the order given, and the first one that parses wins. If integer
        /// parsing fails, double parsing is tried and the result is truncated: "12.7" becomes 12
        /// and "-3.9" becomes -3. When nothing parses the result is 0, so 0 also means the value is
        /// absent.
        /// </summary>
        private static int ParseEntryInt(Dictionary<string, string> entry, params string[] keys)
        {
            if (entry == null)
                return 0;
            foreach (var k in keys)
            {
                var v = GetEntryValue(entry, k);
                if (string.IsNullOrWhiteSpace(v))
                    continue;
                int intVal;
                if (int.TryParse(v, out intVal))
                    return intVal;
                double d;
                if (double.TryParse(v, out d))
                    return (int)d;
            }
            return 0;
        }

        /// <summary>
        /// Accepts "expire_at" either as a date string or as Unix seconds. An epoch of 3600 becomes
        /// one hour after the UTC epoch, then converted to local time. Zero, negative or unparsable
        /// values give null.
        /// </summary>
        private static DateTime? ParseClientExpireAt(Dictionary<string, string> entry)
        {
            var expireRaw = GetEntryValue(entry, "expire_at");
            if (string.IsNullOrWhiteSpace(expireRaw))
                return null;
            DateTime dt;
            if (DateTime.TryParse(expireRaw, out dt))
                return dt;
            long epoch;
            if (long.TryParse(expireRaw, out epoch) && epoch > 0)
            {
                try
                {
                    var baseDt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    baseDt = baseDt.AddSeconds(epoch);
                    return baseDt.ToLocalTime();
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Checks sources in order: ClientExpireAt, then ExpiryDate, then the package found for the
        /// server. The first source that has a value decides the result. An expiry equal to the
        /// current time counts as expired, while no known expiry or any exception counts as not
        /// expired.
        /// </summary>
        private bool IsServerExpired(ServerItem item)
        {
            if (item == null)
                return false;
            try
            {
                if (item.ClientExpireAt.HasValue)
                    return item.ClientExpireAt.Value <= DateTime.Now;

                if (item.ExpiryDate.HasValue)
                {
                    var expiry = item.ExpiryDate.Value;
                    return expiry <= DateTime.Now;
                }

                var packageInfo = FindServerPackage(item);
                if (packageInfo == null || !packageInfo.ExpiryDate.HasValue)
                    return false;
                return packageInfo.ExpiryDate.Value <= DateTime.Now;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the selector from the combo box. A header naming the active protocol group
        /// comes first, then one entry for each combo item that has a config. The flag stops a
        /// nested rebuild, and it is always cleared in finally.
        /// </summary>
        private void SyncServerSelectorFromCombo()
        {
            if (serverSelector == null || cmbServerSelect == null) return;
            if (this.IsDisposed) return;
            if (_rebuildingServerSelector) return;
            _rebuildingServerSelector = true;
            try
            {
                var entries = new List<DarkServerSelector.ServerEntry>();
                var currentSelected = cmbServerSelect.SelectedItem as ServerItem;
                bool isWgTab = rdoWireguard != null && rdoWireguard.Checked;
                entries.Add(new DarkServerSelector.ServerEntry
                {
                    Name = isWgTab ? T("wgServersGroup") : T("vlessServersGroup"),
                    IsHeader = true
                });

                int readyCount = 0;
                for (int i = 0; i < cmbServerSelect.Items.Count; i++)
                {
                    var item = cmbServerSelect.Items[i] as ServerItem;
                    // Items with no config are neither shown nor counted.
                    if (item == null || string.IsNullOrEmpty(item.Config)) continue;
                    readyCount++;
                    entries.Add(new DarkServerSelector.ServerEntry
                    {
                        Name = item.Name,
                        SubText = BuildServerSubText(item),
                        Payload = item
                    });
                }

                // With no usable items, even the protocol header is replaced, leaving a single
                // "noServers" header.
                if (readyCount == 0)
                {
                    entries.Clear();
                    entries.Add(new DarkServerSelector.ServerEntry
                    {
                        Name = T("noServers"),
                        IsHeader = true
                    });
                }

                serverSelector.BeginSilentUpdate();
                serverSelector.SetEntries(entries);
                // The item selected in the combo before the rebuild is selected again by
                // reference, so the selector mirrors the combo.
                if (currentSelected != null)
                    serverSelector.SelectByPayload(currentSelected);
                serverSelector.EndSilentUpdate();

                if (lblServerCount != null)
                    lblServerCount.Text = readyCount > 0 ? string.Format("{0} {1}", readyCount, T("serversAvailable")) : "";

                UpdateActiveServerCaption();
            }
            catch (Exception) { }
            finally { _rebuildingServerSelector = false; }
        }

        /// <summary>
        /// Joins the IP, package name and time left with " • ". Time left is shown in days when at
        /// least one day remains, so 2.6 days shows as 3. Otherwise it is shown in hours while
        /// still positive, so 0.5 days shows as 12. Nothing is shown once the package has expired.
        /// </summary>
        private string BuildServerSubText(ServerItem item)
        {
            if (item == null) return "";
            try
            {
                var parts = new List<string>();
                string ipText = ResolveServerIp(item);
                if (!string.IsNullOrEmpty(ipText))
                    parts.Add(ipText);

                var packageInfo = FindServerPackage(item);
                if (packageInfo != null)
                {
                    if (!string.IsNullOrEmpty(packageInfo.PackageName))
                        parts.Add(packageInfo.PackageName);
                    if (packageInfo.ExpiryDate.HasValue)
                    {
                        var remaining = packageInfo.ExpiryDate.Value - DateTime.Now;
                        if (remaining.TotalDays >= 1)
                            parts.Add(string.Format("{0}: {1:0}", T("daysLeft"), remaining.TotalDays));
                        else if (remaining.TotalHours > 0)
                            parts.Add(string.Format("{0}: {1:0}", T("hoursLeft"), remaining.TotalHours));
                    }
                }
                return string.Join("  •  ", parts);
            }
            catch { return ""; }
        }

        /// <summary>
        /// While a connection is open or changing, and no earlier session is being restored, a new
        /// pick is undone. Rebuilding from the combo selects the combo's current item again.
        /// </summary>
        private void ServerSelector_SelectionChanged(object sender, EventArgs e)
        {
            if (serverSelector == null || cmbServerSelect == null) return;
            if (this.IsDisposed) return;
            if ((isConnected || _connectionTransitionInFlight) && !_restoringLastSession)
            {
                try
                {
                    SyncServerSelectorFromCombo();
                }
                catch { }
                return;
            }
            // Setting SelectedIndex below can raise handlers that update the selector, and this
            // flag keeps them from coming back into this method.
            if (_syncingServerSelection) return;
            _syncingServerSelection = true;
            try
            {
                var selectedItem = serverSelector.SelectedServer as ServerItem;
                if (selectedItem == null) return;

                for (int i = 0; i < cmbServerSelect.Items.Count; i++)
                {
                    var comboItem = cmbServerSelect.Items[i] as ServerItem;
                    // Items are matched by reference, since the selector's payload is the same
                    // ServerItem object as the combo item.
                    if (comboItem == selectedItem)
                    {
                        // Setting the index it already has raises no SelectedIndexChanged in
                        // WinForms, so the handler is called directly to still act on the pick.
                        if (cmbServerSelect.SelectedIndex != i)
                            cmbServerSelect.SelectedIndex = i;
                        else
                            CmbServerSelect_SelectedIndexChanged(cmbServerSelect, EventArgs.Empty);
                        break;
                    }
                }
            }
            catch (Exception) { }
            finally { _syncingServerSelection = false; }
        }
    }
}
