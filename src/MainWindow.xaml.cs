/*
 * Reads a list of domains, asks a chosen DNS resolver for each domain's NS records, and shows one
 * result row per domain in a grid that can be saved as CSV. The resolver combo box index is mapped
 * to a key. That key drives the info text, the label stored in each row, and the server list used
 * to build the DnsClient lookup client. CheckButton_Click builds one client per run and queries
 * the domains one after another. It appends rows to the observable collection that the grid is
 * bound to, and the export reads that same collection. Inputs are disabled while a run is in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DnsClient;
using DnsClient.Protocol;
using Microsoft.Win32;

namespace DnsNsCheckerWpf;

/// <summary>
/// One grid and CSV row. Status is "ok", "not_found" or "error", and Nameservers then holds the
/// joined names, a placeholder text, or the exception message.
/// </summary>
public class DnsResultItem
{
    public string Domain { get; set; } = string.Empty;
    public string Resolver { get; set; } = string.Empty;
    public string Nameservers { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by the check, clear and export handlers. Because the grid is bound to it, each Add
    /// shows up in the grid during a run.
    /// </summary>
    private readonly ObservableCollection<DnsResultItem> _results = new();

    public MainWindow()
    {
        InitializeComponent();
        ResultsDataGrid.ItemsSource = _results;
        // Runs after InitializeComponent so the info text and the custom panel match the initial
        // selection of the combo box.
        UpdateResolverUi();
    }

    private void ResolverComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateResolverUi();
    }

    private void UpdateResolverUi()
    {
        // The selection event can fire while the XAML is still loading, before every named element
        // is assigned. In that case the method returns early.
        if (ResolverComboBox == null || ResolverInfoTextBlock == null || CustomDnsPanel == null)
            return;

        var key = GetSelectedResolverKey();

        ResolverInfoTextBlock.Text = key switch
        {
            "system" => "Usa i resolver configurati sul PC o sulla rete locale.",
            "cloudflare" => "Cloudflare: 1.1.1.1 e 1.0.0.1. Scelta molto comune e semplice.",
            "google" => "Google Public DNS: 8.8.8.8 e 8.8.4.4. Molto diffuso e stabile.",
            "quad9" => "Quad9: 9.9.9.9 e 149.112.112.112. Noto per il focus sicurezza.",
            "opendns" => "OpenDNS: 208.67.222.222 e 208.67.220.220. Storico e molto usato.",
            "custom" => "NextDNS / Custom: inserisci manualmente DNS primario e secondario.",
            _ => "Seleziona un resolver DNS."
        };

        CustomDnsPanel.Visibility = key == "custom" ? Visibility.Visible : Visibility.Collapsed;
    }

    private string GetSelectedResolverKey()
    {
        if (ResolverComboBox == null)
            return "system";

        // The keys depend on the order of the combo box items. An index of -1 or above 5 falls
        // back to the system resolver.
        return ResolverComboBox.SelectedIndex switch
        {
            0 => "system",
            1 => "cloudflare",
            2 => "google",
            3 => "quad9",
            4 => "opendns",
            5 => "custom",
            _ => "system"
        };
    }

    private string GetSelectedResolverLabel()
    {
        var key = GetSelectedResolverKey();

        return key switch
        {
            "system" => "DNS di sistema",
            "cloudflare" => "Cloudflare",
            "google" => "Google Public DNS",
            "quad9" => "Quad9",
            "opendns" => "OpenDNS",
            "custom" => "NextDNS / Custom",
            _ => "DNS di sistema"
        };
    }

    /// <summary>
    /// Each run gets a fresh client. The cache is off so every query reaches the server, and
    /// ThrowDnsErrors is off so DNS error replies come back as responses instead of exceptions.
    /// </summary>
    private LookupClient CreateLookupClient(int timeoutSec)
    {
        var key = GetSelectedResolverKey();

        if (key == "system")
        {
            // No server list is passed, so the client uses the name servers configured on the
            // machine.
            var systemOptions = new LookupClientOptions
            {
                Timeout = TimeSpan.FromSeconds(timeoutSec),
                UseCache = false,
                Retries = 1,
                ThrowDnsErrors = false
            };

            return new LookupClient(systemOptions);
        }

        // For "custom" this can throw InvalidOperationException. The caller catches it before any
        // UI state changes.
        var servers = GetSelectedNameServers();
        var options = new LookupClientOptions(servers.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(timeoutSec),
            UseCache = false,
            Retries = 1,
            ThrowDnsErrors = false
        };

        return new LookupClient(options);
    }

    private List<IPAddress> GetSelectedNameServers()
    {
        var key = GetSelectedResolverKey();

        return key switch
        {
            "cloudflare" => new List<IPAddress>
            {
                IPAddress.Parse("1.1.1.1"),
                IPAddress.Parse("1.0.0.1")
            },
            "google" => new List<IPAddress>
            {
                IPAddress.Parse("8.8.8.8"),
                IPAddress.Parse("8.8.4.4")
            },
            "quad9" => new List<IPAddress>
            {
                IPAddress.Parse("9.9.9.9"),
                IPAddress.Parse("149.112.112.112")
            },
            "opendns" => new List<IPAddress>
            {
                IPAddress.Parse("208.67.222.222"),
                IPAddress.Parse("208.67.220.220")
            },
            "custom" => GetCustomNameServers(),
            _ => new List<IPAddress>()
        };
    }

    private List<IPAddress> GetCustomNameServers()
    {
        var ipList = new List<IPAddress>();

        if (IPAddress.TryParse(CustomDns1TextBox.Text.Trim(), out var dns1))
            ipList.Add(dns1);

        if (IPAddress.TryParse(CustomDns2TextBox.Text.Trim(), out var dns2))
            ipList.Add(dns2);

        if (ipList.Count == 0)
            throw new InvalidOperationException("Inserisci almeno un DNS custom valido.");

        return ipList;
    }

    private async void CheckButton_Click(object sender, RoutedEventArgs e)
    {
        // Splits the text into lines, keeps only the part before '#', trims it, and drops blank
        // lines. Duplicates are removed ignoring case, keeping the first spelling. For example,
        // "Example.com # main", "example.com" and "" give just ["Example.com"].
        var domains = DomainsTextBox.Text
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Select(x => x.Split('#')[0].Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (domains.Count == 0)
        {
            MessageBox.Show("Inserisci almeno un dominio.", "Attenzione", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The timeout must be a whole number greater than zero. Zero, negative or non-numeric text
        // stops the run before anything is cleared.
        if (!int.TryParse(TimeoutTextBox.Text.Trim(), out var timeoutSec) || timeoutSec <= 0)
        {
            MessageBox.Show("Inserisci un timeout valido in secondi.", "Valore non valido", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var resolverLabel = GetSelectedResolverLabel();

        // The client is built before the UI is disabled, so a bad custom resolver returns with the
        // controls still usable.
        LookupClient lookup;
        try
        {
            lookup = CreateLookupClient(timeoutSec);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Resolver non valido", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Previous results are cleared only once the input has passed validation.
        ToggleUi(false);
        _results.Clear();
        StatusTextBlock.Text = "Controllo DNS in corso...";

        int processed = 0;

        foreach (var domain in domains)
        {
            try
            {
                // Domains are awaited one at a time. The continuation resumes on the UI thread, so
                // updating the collection and the text blocks here works directly.
                var response = await lookup.QueryAsync(domain, QueryType.NS);

                // Only NS records in the answer section count. Names lose their trailing dot and
                // are de-duplicated and sorted ignoring case. With DNS errors not thrown, a reply
                // with no NS answers, including an error reply, ends up as not_found.
                var nsRecords = response.Answers
                    .OfType<NsRecord>()
                    .Select(r => r.NSDName.Value.TrimEnd('.'))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (nsRecords.Count == 0)
                {
                    _results.Add(new DnsResultItem
                    {
                        Domain = domain,
                        Resolver = resolverLabel,
                        Nameservers = "Nessun NS trovato",
                        Status = "not_found"
                    });
                }
                else
                {
                    _results.Add(new DnsResultItem
                    {
                        Domain = domain,
                        Resolver = resolverLabel,
                        Nameservers = string.Join("; ", nsRecords),
                        Status = "ok"
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure for one domain is recorded as a row and the loop continues with the
                // next domain.
                _results.Add(new DnsResultItem
                {
                    Domain = domain,
                    Resolver = resolverLabel,
                    Nameservers = ex.Message,
                    Status = "error"
                });
            }

            // Every domain is counted, including failed ones, so the counter always ends at
            // domains.Count.
            processed++;
            StatsTextBlock.Text = $"{processed} / {domains.Count} domini elaborati";
        }

        StatusTextBlock.Text = $"Controllo completato. Risultati: {_results.Count}";
        // Export becomes available only if at least one row exists.
        ExportButton.IsEnabled = _results.Count > 0;
        ToggleUi(true);
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Resets the input and the results but leaves the resolver, the custom servers and the
        // timeout as they are.
        DomainsTextBox.Clear();
        _results.Clear();
        StatsTextBlock.Text = "0 domini elaborati";
        StatusTextBlock.Text = "Pronto";
        ExportButton.IsEnabled = false;
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Guards against an empty export even though the button is normally disabled when there
        // are no rows.
        if (_results.Count == 0)
        {
            MessageBox.Show("Non ci sono risultati da esportare.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Salva risultati CSV",
            Filter = "CSV (*.csv)|*.csv",
            FileName = "dns-ns-results.csv"
        };

        if (dialog.ShowDialog() != true)
            return;

        var sb = new StringBuilder();
        // Rows are written in grid order, one per result, each under this fixed header.
        sb.AppendLine("domain,resolver,nameservers,status");

        foreach (var item in _results)
        {
            sb.AppendLine($"{Csv(item.Domain)},{Csv(item.Resolver)},{Csv(item.Nameservers)},{Csv(item.Status)}");
        }

        // A file locked by another program or not writable is reported here instead of escaping
        // the handler and closing the program; the success message follows only a written file.
        try
        {
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "Esportazione non riuscita", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show("Esportazione completata.", "CSV salvato", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// A field is quoted when it contains a quote, comma, semicolon, CR or LF, and inner quotes are
    /// doubled. For example, a;b becomes "a;b" and say "hi" becomes "say ""hi""". The semicolon
    /// case covers the "; "-joined nameserver lists.
    /// </summary>
    private static string Csv(string value)
    {
        if (value.Contains('"') || value.Contains(',') || value.Contains(';') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";

        return value;
    }

    /// <summary>
    /// The export button is not part of this toggle; the check handler sets it separately after a
    /// run.
    /// </summary>
    private void ToggleUi(bool enabled)
    {
        CheckButton.IsEnabled = enabled;
        ClearButton.IsEnabled = enabled;
        DomainsTextBox.IsEnabled = enabled;
        TimeoutTextBox.IsEnabled = enabled;
        ResolverComboBox.IsEnabled = enabled;
        CustomDns1TextBox.IsEnabled = enabled;
        CustomDns2TextBox.IsEnabled = enabled;
    }
}
