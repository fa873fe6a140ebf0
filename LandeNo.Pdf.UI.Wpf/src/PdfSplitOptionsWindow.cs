/*
 * A modal WPF dialog that turns a PDF's known page count into a split plan and pairs it with an
 * existing output folder. The constructor builds three radio modes (page ranges, fixed pages per
 * file, one page per file), each with its own input. UpdateModeState enables only the input that
 * belongs to the checked mode. On Split, Accept checks the folder, asks PdfSplitPlanner for a plan
 * in the chosen mode, and then either shows a localized error or stores SelectedOptions and closes
 * with DialogResult true. SelectedOptions is set only on that success path, so callers should read
 * it after ShowDialog returns true.
 */
using Microsoft.Win32;
using LandeNo.Pdf.Application;
using LandeNo.Pdf.Application.Abstractions;
using LandeNo.Pdf.Domain;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandeNo.Pdf.UI.Wpf;

/// <summary>Collects split mode, ranges or interval, and one output folder for the selected PDF.</summary>
internal sealed class PdfSplitOptionsWindow : Window
{
  /// <summary>
  /// Fixed at construction, this page count feeds the default range text and every planner call in
  /// Accept.
  /// </summary>
  private readonly int _pageCount;
  private readonly ShellLanguage _language;
  /// <summary>
  /// All three radio buttons sit in the same StackPanel, so WPF groups them and only one can be
  /// checked at a time.
  /// </summary>
  private readonly RadioButton _ranges = new(),
    _fixed = new(),
    _each = new();
  private readonly TextBox _rangeInput = new() { MinWidth = 300 },
    _fixedInput = new() { Width = 90, Text = "10" },
    _folder = new() { MinWidth = 330, IsReadOnly = true };
  /// <summary>
  /// Accept clears this text on every attempt, so only the latest failure is shown.
  /// </summary>
  private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };

  internal PdfSplitOptionsWindow(int pageCount, string sourceDisplayName, ShellLanguage language)
  {
    _pageCount = pageCount;
    _language = language;
    Title = T("分割 PDF", "Split PDF");
    Width = 560;
    SizeToContent = SizeToContent.Height;
    ResizeMode = ResizeMode.NoResize;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    ShowInTaskbar = false;
    _ranges.Content = T("按页面范围分割", "Split by page ranges");
    _fixed.Content = T("每 N 页一个文件", "One file every N pages");
    _each.Content = T("每页一个 PDF", "One PDF per page");
    _ranges.IsChecked = true;
    // The default range is capped at five pages. For example, 3 pages gives "1-3", 12 pages gives
    // "1-5", and a single page gives "1".
    _rangeInput.Text = pageCount == 1 ? "1" : $"1-{Math.Min(pageCount, 5)}";
    _rangeInput.ToolTip = T(
      "多个范围可用换行、逗号或分号分隔，例如：1-5；6-10",
      "Separate ranges with lines, commas, or semicolons, for example: 1-5; 6-10");
    var browse = new Button { Content = T("选择文件夹…", "Choose Folder…"), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
    browse.Click += (_, _) => ChooseFolder();
    var folder = new Grid();
    folder.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    folder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    folder.Children.Add(_folder);
    Grid.SetColumn(browse, 1);
    folder.Children.Add(browse);
    var fixedRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(26, 5, 0, 8) };
    fixedRow.Children.Add(_fixedInput);
    fixedRow.Children.Add(new TextBlock
    {
      Text = T(" 页", " pages"),
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(5, 0, 0, 0),
    });
    var okButton = new Button
    {
      Content = T("开始分割", "Split"),
      IsDefault = true,
      Padding = new Thickness(18, 6, 18, 6),
      MinWidth = 96,
    };
    var cancel = new Button
    {
      Content = T("取消", "Cancel"),
      IsCancel = true,
      Padding = new Thickness(18, 6, 18, 6),
      MinWidth = 86,
      Margin = new Thickness(8, 0, 0, 0),
    };
    okButton.Click += (_, _) => Accept();
    _ranges.Checked += (_, _) => UpdateModeState();
    _fixed.Checked += (_, _) => UpdateModeState();
    _each.Checked += (_, _) => UpdateModeState();
    var buttons = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      HorizontalAlignment = HorizontalAlignment.Right,
      Margin = new Thickness(0, 18, 0, 0),
    };
    buttons.Children.Add(okButton);
    buttons.Children.Add(cancel);
    Content = new StackPanel
    {
      Margin = new Thickness(22),
      Children =
      {
        new TextBlock
        {
          Text = sourceDisplayName,
          FontWeight = FontWeights.SemiBold,
          TextTrimming = TextTrimming.CharacterEllipsis,
        },
        new TextBlock
        {
          Text = T(
            $"共 {pageCount} 页。选择分割方式和一个输出文件夹。",
            $"{pageCount} page(s). Choose a split mode and one output folder."),
          Margin = new Thickness(0, 4, 0, 16),
          Foreground = Brushes.DimGray,
        },
        _ranges,
        _rangeInput,
        _fixed,
        fixedRow,
        _each,
        new TextBlock { Text = T("输出文件夹", "Output folder"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 6) },
        folder,
        _error,
        buttons,
      },
    };
    _rangeInput.Margin = new Thickness(26, 5, 0, 10);
    _error.Margin = new Thickness(0, 8, 0, 0);
    // IsChecked was set before the Checked handlers were attached, so no handler ran. This call
    // applies the initial enabled state and leaves the fixed-count box disabled.
    UpdateModeState();
  }

  internal ShellPdfSplitOptions? SelectedOptions { get; private set; }

  private void ChooseFolder()
  {
    var dialog = new OpenFolderDialog
    {
      Title = T("选择分割结果文件夹", "Choose Split Output Folder"),
      Multiselect = false,
    };
    // The last chosen folder is preselected only if it still exists. The field starts empty, so on
    // first use the dialog opens at its own default location.
    if (Directory.Exists(_folder.Text))
    {
      dialog.InitialDirectory = _folder.Text;
    }

    if (dialog.ShowDialog(this) == true)
    {
      _folder.Text = dialog.FolderName;
    }
  }

  private void UpdateModeState()
  {
    // IsChecked is a nullable bool, hence the comparison with true. The one-page-per-file mode has
    // no input to toggle.
    _rangeInput.IsEnabled = _ranges.IsChecked == true;
    _fixedInput.IsEnabled = _fixed.IsChecked == true;
  }

  private void Accept()
  {
    _error.Text = string.Empty;
    // An empty path or a folder deleted since it was chosen is rejected before any planning takes
    // place.
    if (!Directory.Exists(_folder.Text))
    {
      _error.Text = T("请选择可用的输出文件夹。", "Choose an available output folder.");
      return;
    }

    Outcome<PdfSplitPlan, AppError> plan;
    if (_ranges.IsChecked == true)
    {
      plan = PdfSplitPlanner.ByPageRanges(_pageCount, _rangeInput.Text);
    }
    else if (_fixed.IsChecked == true)
    {
      // TryParse rejects only text that is not a number. Zero or negative values still parse and
      // are passed on for EveryNPages to judge.
      if (!int.TryParse(_fixedInput.Text, out var pagesPerPart))
      {
        _error.Text = T(
          "每个文件的页数必须是正整数。",
          "Pages per file must be a positive whole number.");
        return;
      }

      plan = PdfSplitPlanner.EveryNPages(_pageCount, pagesPerPart);
    }
    else
    {
      plan = PdfSplitPlanner.OnePagePerFile(_pageCount);
    }

    if (!plan.IsSuccess)
    {
      // The planner's message is always mapped to Simplified Chinese first. Traditional Chinese is
      // converted from that mapping, English shows the raw message, and any other language gets
      // the Simplified text.
      var localized = Localize(plan.Error.UserMessage);
      _error.Text = _language switch
      {
        ShellLanguage.TraditionalChinese => ShellLocalization.TraditionalText(localized),
        ShellLanguage.English => plan.Error.UserMessage,
        _ => localized,
      };
      return;
    }

    SelectedOptions = new ShellPdfSplitOptions(
      plan.Value,
      Path.GetFullPath(_folder.Text));
    DialogResult = true;
  }

  /// <summary>
  /// Matches the planner's English messages exactly or by ordinal prefix. Arms are tried in order,
  /// and any message not recognized falls through to a generic Chinese prompt.
  /// </summary>
  private static string Localize(string message)
  {
    return message switch
    {
      "Enter at least one page range." => "请至少输入一个页面范围。",
      "Page ranges must not overlap." => "页面范围不能重叠。",
      "Pages per file must be greater than zero." => "每个文件的页数必须大于零。",
      _ when message.StartsWith("Invalid page range:", StringComparison.Ordinal) =>
        "页面范围格式无效。",
      _ when message.StartsWith("Page range ", StringComparison.Ordinal) =>
        "页面范围超出当前 PDF 页数。",
      "The PDF page count is invalid." => "PDF 页数无效。",
      _ => "分割设置无效，请检查后重试。",
    };
  }

  /// <summary>
  /// Returns whichever of the two strings ShellLocalization.Text selects for this window's
  /// language.
  /// </summary>
  private string T(string simplifiedChinese, string english) =>
    ShellLocalization.Text(_language, simplifiedChinese, english);
}
