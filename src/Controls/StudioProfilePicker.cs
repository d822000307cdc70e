/*
 * Makes a themed button behave like a drop-down list. A ComboBox holds the items and the selected
 * index, and the button text shows the selected item. A click, F4 or Alt+Down builds a context
 * menu from the items and opens it. Picking a menu entry sets SelectedIndex, which goes through
 * the combo's change handler, updates the text and raises the picker's own SelectedIndexChanged.
 */
using System.Drawing.Drawing2D;

namespace ALVELIO.Informes.Lanzador.Controls;

internal sealed class StudioProfilePicker : StudioButton
{
    /// <summary>
    /// All item storage and selection live in this combo; Items, SelectedItem and SelectedIndex
    /// only pass through to it.
    /// </summary>
    private readonly ComboBox _selection = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ContextMenuStrip _menu = StudioTheme.Menu(true);
    internal ChoiceCollection Items { get; }
    internal object? SelectedItem => _selection.SelectedItem;
    internal int SelectedIndex
    {
        get => _selection.SelectedIndex;
        set => _selection.SelectedIndex = value;
    }
    internal event EventHandler? SelectedIndexChanged;
    internal ContextMenuStrip DropDownMenu => _menu;
    /// <summary>
    /// Write-only: true selects the header colours and the assets glyph, false selects the input
    /// colours and the database glyph.
    /// </summary>
    internal bool HeaderStyle
    {
        set
        {
            Glyph = value ? StudioGlyph.Assets : StudioGlyph.Database;
            BackColor = value ? StudioTheme.HeaderControl : StudioTheme.Input;
            ForeColor = value ? StudioTheme.HeaderText : StudioTheme.Text;
            BorderColor = value ? StudioTheme.HeaderLine : StudioTheme.Line;
        }
    }

    internal StudioProfilePicker()
    {
        Items = new ChoiceCollection(this);
        Text = "Seleccionar perfil";
        TextAlign = ContentAlignment.MiddleLeft;
        Glyph = StudioGlyph.Database;
        TrailingGlyph = StudioGlyph.Down;
        BackColor = StudioTheme.HeaderControl;
        ForeColor = StudioTheme.HeaderText;
        BorderColor = StudioTheme.HeaderLine;
        AccessibleName = "Perfil activo";
        AccessibleRole = AccessibleRole.ComboBox;
        // Every index change, whether from the menu, the arrow keys or code, passes through here,
        // so the text, the accessible description and the public event stay in step.
        _selection.SelectedIndexChanged += (_, _) =>
        {
            // A null selection, such as index -1, shows the prompt text again.
            Text = _selection.SelectedItem?.ToString() ?? "Seleccionar perfil";
            AccessibleDescription = Text;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        };
        Click += (_, _) => OpenDropDown();
    }

    internal void OpenDropDown()
    {
        // With no items, no menu is shown.
        if (Items.Count == 0) return;
        _menu.BackColor = StudioTheme.Surface;
        _menu.ForeColor = StudioTheme.Text;
        while (_menu.Items.Count > 0) _menu.Items[0].Dispose();
        for (var index = 0; index < Items.Count; index++)
        {
            // A for-loop variable is shared by all iterations, so each click handler needs its own
            // copy of the index.
            var selected = index;
            var item = new ToolStripMenuItem(Items[index]?.ToString(), null, (_, _) => SelectedIndex = selected)
            {
                ForeColor = StudioTheme.Text,
                Checked = index == SelectedIndex
            };
            _menu.Items.Add(item);
        }
        // The menu is at least as wide as the button and opens just below it, with a gap of 4
        // logical units.
        _menu.MinimumSize = new(Width, 0);
        _menu.Show(this, new(0, Height + LogicalToDeviceUnits(4)));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F4 || (e.Alt && e.KeyCode == Keys.Down))
        {
            OpenDropDown();
            e.SuppressKeyPress = e.Handled = true;
            return;
        }
        if ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) && Items.Count > 0)
        {
            // Moves one step and clamps the result. With 3 items at index 2, Down stays at 2. From
            // index -1, Down goes to 0.
            SelectedIndex = Math.Clamp(SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1), 0, Items.Count - 1);
            e.SuppressKeyPress = e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Without this, Up and Down count as focus-navigation keys and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _selection.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Works directly on the combo's item list. Only Clear also resets the menu and the button
    /// text.
    /// </summary>
    internal sealed class ChoiceCollection(StudioProfilePicker owner)
    {
        internal int Count => owner._selection.Items.Count;
        internal object? this[int index] => owner._selection.Items[index];
        internal int Add(object item) => owner._selection.Items.Add(item);
        internal void AddRange(object[] items) => owner._selection.Items.AddRange(items);
        internal void Clear()
        {
            // Closes any open menu before its entries are disposed, then puts the prompt text back
            // directly.
            owner._menu.Close();
            owner._selection.Items.Clear();
            while (owner._menu.Items.Count > 0) owner._menu.Items[0].Dispose();
            owner.Text = "Seleccionar perfil";
            owner.AccessibleDescription = owner.Text;
            owner.Invalidate();
        }
    }
}
