/*
 * A modal dialog that edits a copy of a stage vocabulary. The constructor clones the input and
 * loads it into the controls, and every change to the stage collection reruns Relabel, which
 * renumbers the rows and rebuilds the revision drop-down. Row buttons move, remove and insert
 * rows, and picking a template replaces the stages once the user confirms. Save builds a new
 * vocabulary from a fresh clone of the original, validates it, and only then sets Result and
 * closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using Ralnelia.Core.Json;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>
/// 制作过程的编辑。一行一个阶段，名字是自己起的。
/// </summary>
public partial class StageEditorWindow : Window
{
    /// <summary>
    /// Save starts from a clone of this, so properties the dialog does not edit carry over
    /// unchanged.
    /// </summary>
    private readonly StageVocabulary _original;
    private readonly System.Collections.ObjectModel.ObservableCollection<StageEdit>
        _stages = [];
    /// <summary>
    /// Set while the template drop-down is filled or reset, so Template_SelectionChanged ignores
    /// those selection changes made by code.
    /// </summary>
    private bool _loading;

    /// <summary>点过保存之后是改过的那份词库。对话框取消时没有意义。</summary>
    public StageVocabulary Result { get; private set; }

    /// <param name="vocabulary">要编辑的词库；窗口改的是它的副本。</param>
    public StageEditorWindow(StageVocabulary vocabulary)
    {
        InitializeComponent();
        _original = vocabulary.Clone();
        StageList.ItemsSource = _stages;
        // Each add, remove or move reruns Relabel, keeping row labels and revision options in step
        // with the row order.
        _stages.CollectionChanged += (_, _) => Relabel();
        _loading = true;
        // The first entry has no vocabulary; it is the neutral choice the box returns to after
        // each pick.
        TemplateBox.ItemsSource = new[] { new TemplateOption("—", null) }
            .Concat(Presets.MenuOrder.Append(Presets.Blank)
                .Select(v => new TemplateOption(v.Name, v)))
            .ToList();
        TemplateBox.SelectedIndex = 0;
        _loading = false;
        Load(vocabulary);
    }

    /// <summary>一行。可绑定。</summary>
    public sealed class StageEdit : System.ComponentModel.INotifyPropertyChanged
    {
        public Guid Id { get; init; }

        private string _name = "";

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                Changed(nameof(Name));
            }
        }

        private string _label = "";

        /// <summary>行首的标记；起止是「起」「完」，中间的按顺序排。本行的标记，跟着位置走。</summary>
        public string Label
        {
            get => _label;
            set
            {
                _label = value;
                Changed(nameof(Label));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void Changed(string name) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    private sealed record TemplateOption(string Name, StageVocabulary Vocabulary)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// 「以哪个阶段的草稿算定稿」的下拉里的一项。
    /// Id 为 null 表示自动。
    /// </summary>
    private sealed record RevisionOption(Guid? Id, string Label)
    {
        public override string ToString() => Label;
    }

    private void Load(StageVocabulary v)
    {
        ItemName.Text = v.Item;
        _stages.Clear();
        foreach (var s in v.Stages)
        {
            _stages.Add(new StageEdit
            {
                Id = s.Id,
                Name = s.Name
            });
        }

        DateName.Text = v.DateName;
        PersonName.Text = v.PersonName;
        FeeName.Text = v.FeeName;
        // Index 0 means unset, 1 incoming and 2 outgoing; Save maps the index back the same way.
        FeeDirection.SelectedIndex = v.FeeIncoming switch { null => 0, true => 1, false => 2 };
        // The Add calls above already ran Relabel; this last run selects the stored revision
        // stage. A null here does not force automatic, because the previous selection is kept if
        // its Id is still a middle stage.
        Relabel(v.RevisionStageId);
    }

    private void Relabel(Guid? keepRevision = null)
    {
        for (var i = 0; i < _stages.Count; i++)
        {
            // With four rows the labels are 起, 2, 3, 完.
            _stages[i].Label = i == 0 ? "起" : i == _stages.Count - 1 ? "完" : (i + 1).ToString();
        }

        AddStageButton.IsEnabled = _stages.Count < 8;

        // 下拉重建时记住原来选中的那项（Relabel 会被 Load 调，那时 SelectedItem 是上一份词库的项）。
        var current = keepRevision ?? (RevisionBox.SelectedItem as RevisionOption)?.Id;
        var options = new List<RevisionOption>
        {
            new(null, "自动（倒数第二个阶段）")
        };
        // Only middle stages can be the revision stage: four rows give automatic, row 2 and row 3,
        // while two rows give automatic only.
        for (var i = 1; i < _stages.Count - 1; i++)
        {
            options.Add(new RevisionOption(
                _stages[i].Id,
                string.IsNullOrWhiteSpace(_stages[i].Name) ? $"阶段 {i + 1}" : _stages[i].Name));
        }

        RevisionBox.ItemsSource = options;
        // Matching is by Id, so renames and moves keep the choice; a removed stage, or one now
        // first or last, falls back to automatic.
        RevisionBox.SelectedItem = options.FirstOrDefault(o => o.Id == current) ?? options[0];
    }

    private void Template_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || TemplateBox.SelectedItem is not TemplateOption o || o.Vocabulary is null)
        {
            return;
        }

        if (MessageBox.Show(this, $"换成「{o.Vocabulary.Name}」的阶段？条目按位置对应，完成的还是完成。",
            "Ralnelia", MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.OK)
        {
            Load(o.Vocabulary);
        }

        // The box is reset to the neutral entry whether or not the user confirmed, and the guard
        // stops the reset itself from being handled as a new pick.
        _loading = true;
        TemplateBox.SelectedIndex = 0;
        _loading = false;
    }

    /// <summary>
    /// A row's buttons take the row's StageEdit as their DataContext; any other sender gives null.
    /// </summary>
    private StageEdit Row(object sender) =>
        (sender as FrameworkElement)?.DataContext as StageEdit;

    private void Up_Click(object sender, RoutedEventArgs e)
    {
        var row = Row(sender);
        if (row is null)
        {
            return;
        }

        var i = _stages.IndexOf(row);
        if (i > 0)
        {
            _stages.Move(i, i - 1);
        }
    }

    private void Down_Click(object sender, RoutedEventArgs e)
    {
        var row = Row(sender);
        if (row is null)
        {
            return;
        }

        var i = _stages.IndexOf(row);
        if (i >= 0 && i < _stages.Count - 1)
        {
            _stages.Move(i, i + 1);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var row = Row(sender);
        if (row is null)
        {
            return;
        }

        if (_stages.Count <= StageVocabulary.MinStages)
        {
            ShowMessage("至少要 2 个阶段");
            return;
        }

        _stages.Remove(row);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_stages.Count >= StageVocabulary.MaxStages)
        {
            return;
        }

        // Inserts before the last row so the finishing stage stays last, but never before the
        // first: with two rows, the new row goes in at index 1.
        _stages.Insert(Math.Max(_stages.Count - 1, 1), new StageEdit
        {
            Id = JsonUtil.NewId(),
            Name = ""
        });
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var v = _original.Clone();
        v.Item = ItemName.Text.Trim();
        v.Stages = _stages.Select(s => new Stage(s.Id, s.Name.Trim())).ToList();
        v.RevisionStageId = (RevisionBox.SelectedItem as RevisionOption)?.Id;
        v.DateName = DateName.Text.Trim();
        v.PersonName = PersonName.Text.Trim();
        v.FeeName = FeeName.Text.Trim();
        v.FeeIncoming = FeeDirection.SelectedIndex switch { 1 => true, 2 => false, _ => null };
        // The name check runs before IsValid so that an empty item name gets its own message; on
        // any failure, Result is left unset and the dialog stays open.
        if (v.Item.Length == 0)
        {
            ShowMessage("条目要有个叫法，比如「条目」「场」「课」");
            return;
        }

        if (!v.IsValid(out var problem))
        {
            ShowMessage(problem);
            return;
        }

        Result = v;
        DialogResult = true;
    }

    private void ShowMessage(string text)
    {
        Message.Text = text;
        Message.Visibility = Visibility.Visible;
    }
}
