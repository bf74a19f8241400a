/*
 * Shows a read-only recap of a parts quote (customer fields, provider, part counts, brand and
 * category breakdowns, line items) and sends it as a quote request. The constructor stores the
 * provider, summary and customer info, then InitializeWindow fills the controls and starts the
 * logo load without awaiting it. On submit, ValidateInput gates the send. The edited text is then
 * trimmed back into CustomerInfo, the line items are turned into a Base64 CSV, and the request
 * goes out with the license data. The close and cancel handlers share _submissionCts with the
 * submit handler so that a send in progress can be cancelled.
 */
using zalrora.Helpers;
using SytaRa.AsyncTasks.DTOs;
using SytaRa.Licensing;
using BelveTix.RequestQuote.Interfaces;
using BelveTix.RequestQuote.Models;
using Serilog;
using System;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ServiceLocator = BelveTix.DependencyInjection.ServiceLocator;

namespace zalrora.UI;

public partial class QuoteReviewWindow : Window
{
    private QuoteCustomerInfo _customerInfo;
    private QuoteSummary _summary;
    private QuoteProvider _provider;
    private bool _submittedSuccessfully;
    /// <summary>
    /// Exists only while a submission runs; OnSubmitClick creates it and then disposes and clears
    /// it in its finally block, so the close and cancel handlers see null when nothing is in
    /// flight.
    /// </summary>
    private CancellationTokenSource? _submissionCts;

    public QuoteReviewWindow(QuoteProvider provider, QuoteSummary summary, QuoteCustomerInfo customerInfo)
    {
        InitializeComponent();
        // Minimize is disabled from SourceInitialized, which fires once the window has its native
        // handle, rather than directly in the constructor.
        SourceInitialized += OnSourceInitialized;

        Provider = provider;
        Summary = summary;
        CustomerInfo = customerInfo;

        InitializeWindow();
    }

    public QuoteCustomerInfo CustomerInfo
    {
        get => _customerInfo;
        set => _customerInfo = value;
    }

    public QuoteSummary Summary
    {
        get => _summary;
        set => _summary = value;
    }

    public QuoteProvider Provider
    {
        get => _provider;
        set => _provider = value;
    }

    /// <summary>
    /// Becomes true only after the API call returns and the confirmation has been shown; callers
    /// can read it after the dialog closes.
    /// </summary>
    public bool SubmittedSuccessfully => _submittedSuccessfully;

    private void OnSourceInitialized(object? sender, EventArgs e) => WindowHelper.DisableMinimize(this);

    private bool IsDarkMode() => zalrora.Settings.ApplicationSettings.CurrentApplicationSettingsInstance.IsDarkMode;

    private void InitializeWindow()
    {
        TxtName.Text = CustomerInfo.FullName;
        TxtEmail.Text = CustomerInfo.Email;
        TxtPhone.Text = CustomerInfo.Phone;
        TxtCompany.Text = CustomerInfo.Company;
        TxtProjectName.Text = CustomerInfo.ProjectName;
        TxtNotes.Text = CustomerInfo.Notes;

        TxtProviderName.Text = Provider.Name;
        // Not awaited, so the window fills in while the logo loads; the logo method catches
        // failures from the logo service and the bitmap itself.
        _ = LoadProviderLogoAsync();
        TxtPartCount.Text = Summary.TotalUniqueParts.ToString();
        TxtQuantity.Text = Summary.TotalDeviceQuantity.ToString();

        // Sorted by count, highest first, and projected to Name/Count pairs; a breakdown of {A: 3,
        // B: 5} lists B before A.
        var brandData = Summary.BrandBreakdown
            .OrderByDescending(kvp => kvp.Value)
            .Select(kvp => new { Name = kvp.Key, Count = kvp.Value })
            .ToList();
        IctBrands.ItemsSource = brandData;

        var categoryData = Summary.CategoryBreakdown
            .OrderByDescending(kvp => kvp.Value)
            .Select(kvp => new { Name = kvp.Key, Count = kvp.Value })
            .ToList();
        IctCategories.ItemsSource = categoryData;

        // Ordered by category and then by brand within each category, both ascending.
        GvwLineItems.ItemsSource = Summary.LineItems
            .OrderBy(i => i.CategoryName)
            .ThenBy(i => i.BrandName)
            .ToList();
    }

    private async Task LoadProviderLogoAsync()
    {
        // Without a URL the logo border keeps the visibility it already has.
        if (string.IsNullOrEmpty(Provider.LogoUrl))
            return;

        try
        {
            var logoService = ServiceLocator.GetRequiredService<IProviderLogoService>();
            var localPath = await logoService.GetProviderLogoPathAsync(Provider.LogoUrl);
            // A null path also leaves the border unchanged; only an exception collapses it.
            if (localPath != null)
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(localPath);
                // OnLoad reads the whole file during EndInit, so the image does not keep the local
                // file open. Freeze makes the bitmap immutable, so it can be used from any thread.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                ImgProviderLogo.Source = bitmap;
                BorderProviderLogo.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            BorderProviderLogo.Visibility = Visibility.Collapsed;
        }
    }

    private bool ValidateInput()
    {
        bool valid = true;
        // Uses &= rather than && so every check runs and each field shows its own error label,
        // even when an earlier check failed.
        valid &= ValidateRequired(TxtName, TxtNameError);
        valid &= ValidateRequired(TxtEmail, TxtEmailError);

        var email = TxtEmail.Text;
        // The format check runs only on non-blank input, so an empty email gets just the
        // required-field error.
        if (!string.IsNullOrWhiteSpace(email) && !IsValidEmail(email))
        {
            TxtEmailError.Text = "E-posta adreesi geçersiz.";
            TxtEmailError.Visibility = Visibility.Visible;
            TxtEmail.BorderBrush = (System.Windows.Media.SolidColorBrush)FindResource("ErrorBorderBrush");
            valid = false;
        }

        if (!valid)
        {
            // One summary prompt is shown for any failure, including a malformed email.
            AlertHelper.ShowInfo("Lütfen zorunlu alanları doldurun.", "Zorunlu Alan", null);
        }

        return valid;
    }

    private bool ValidateRequired(System.Windows.Controls.TextBox tb, System.Windows.Controls.TextBlock errorLabel)
    {
        var isValid = !string.IsNullOrWhiteSpace(tb.Text);
        errorLabel.Visibility = isValid ? Visibility.Collapsed : Visibility.Visible;
        var borderBrush = IsDarkMode() ? "FieldBorderBrush" : "FieldBorderBrushDark";
        // A valid field gets a normal theme border back, which clears an earlier error border;
        // FindResource throws if a key is not found.
        tb.BorderBrush = isValid
            ? (System.Windows.Media.SolidColorBrush)FindResource(borderBrush)
            : (System.Windows.Media.SolidColorBrush)FindResource("ErrorBorderBrush");
        return isValid;
    }

    private static bool IsValidEmail(string email)
    {
        try
        {
            return new MailAddress(email).Address == email;
        }
        catch
        {
            return false;
        }
    }

    private async void OnSubmitClick(object sender, RoutedEventArgs e)
    {
        if (!ValidateInput())
            return;

        // The busy indicator and the disabled button stop a second click from starting a parallel
        // submission while this one is awaiting.
        BusyIndicator.IsBusy = true;
        BtnSubmit.IsEnabled = false;
        _submissionCts = new CancellationTokenSource();

        try
        {
            var cancellationToken = _submissionCts.Token;
            var dataService = ServiceLocator.GetRequiredService<IQuoteDataService>();
            var apiService = ServiceLocator.GetRequiredService<IQuoteApiService>();

            // The trimmed values overwrite the shared CustomerInfo object, which the request also
            // carries as Customer, so the edits persist even if the send fails.
            CustomerInfo.FullName = TxtName.Text.Trim();
            CustomerInfo.Email = TxtEmail.Text.Trim();
            CustomerInfo.Phone = TxtPhone.Text.Trim();
            CustomerInfo.Company = TxtCompany.Text.Trim();
            CustomerInfo.ProjectName = TxtProjectName.Text.Trim();
            CustomerInfo.Notes = TxtNotes.Text.Trim();

            var csvContent = dataService.GenerateCsv(Summary.LineItems);
            // The UTF-8 preamble is prepended so the decoded CSV starts with a byte order mark,
            // which GetBytes alone does not emit.
            var csvBytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csvContent)).ToArray();
            var csvBase64 = Convert.ToBase64String(csvBytes);

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            var request = new CreateQuoteRequest
            {
                Provider = Provider.Id,
                Source = $"Felix v{version?.ToString(3) ?? "1.0.0"}",
                Customer = CustomerInfo,
                Summary = new QuoteSummaryDto
                {
                    TotalUniqueParts = Summary.TotalUniqueParts,
                    TotalDeviceQuantity = Summary.TotalDeviceQuantity,
                    CategoryBreakdown = Summary.CategoryBreakdown,
                    BrandBreakdown = Summary.BrandBreakdown
                },
                CsvBase64 = csvBase64
            };

            var licenseDto = LicenseStatusHelper.GetLicenseDto();

            // OnCloseClick or OnCancelClick can cancel this token. Cancellation surfaces as
            // OperationCanceledException and is ignored below with no message.
            var response = await apiService.SubmitQuoteAsync(request, licenseDto, cancellationToken);

            Log.Information("Quote submitted successfully. Reference: {Ref}", response.ReferenceNumber);

            AlertHelper.ShowInfo(
                $"Talebiniz başarıyla gönderildi.\n\nReferans No: {response.ReferenceNumber}\n\nFiyat bilgileri e-posta adresinize {Provider.Name} tarafından gönderilecektir.",
                "Talep Gönderildi", null);

            _submittedSuccessfully = true;
            // Setting DialogResult closes a window shown with ShowDialog, after the confirmation
            // box has been dismissed.
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AlertHelper.ShowError("Talep gönderilirken bir hata oluştu. Lütfen tekrar deneyin.", "Hata", ex);
        }
        finally
        {
            // Runs after success as well, while the window is closing.
            BusyIndicator.IsBusy = false;
            BtnSubmit.IsEnabled = true;
            // Cleared to null so that a later close or cancel never calls Cancel on a disposed
            // source.
            _submissionCts?.Dispose();
            _submissionCts = null;
        }
    }

    private void OnShowDetailsClick(object sender, RoutedEventArgs e)
    {
        // Toggles the line-item grid and switches the button caption to match.
        if (BorderLineItems.Visibility == Visibility.Collapsed)
        {
            BorderLineItems.Visibility = Visibility.Visible;
            BtnShowDetails.Content = "Detaylı Parçaları Gizle";
        }
        else
        {
            BorderLineItems.Visibility = Visibility.Collapsed;
            BtnShowDetails.Content = "Detaylı Parçalar";
        }
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Lets the custom title bar drag the window.
        DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Cancelling first lets a running SubmitQuoteAsync stop, and the submit handler then skips
        // its error message; a false DialogResult marks the dialog as dismissed.
        _submissionCts?.Cancel();
        DialogResult = false;
        Close();
    }
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Follows the same path as the close button.
        _submissionCts?.Cancel();
        DialogResult = false;
        Close();
    }
}
