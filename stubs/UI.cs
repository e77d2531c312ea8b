// Stand-in for the game, which can't be had here: its pixel UI and the item right-click menu. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class RenderHandler : MonoBehaviour
{
    public enum ColorPalette
    {
        White,
        Gray,
        Yellow,
        Brown,
    }

    /// <summary>
    /// Unity adds MonoBehaviour components to a GameObject with AddComponent rather than with new,
    /// and gives them no constructor that takes a name; this stub builds one directly and names it.
    /// </summary>
    internal RenderHandler(string name)
        : base(name)
    {
    }
}

public abstract class PixelElement
{
    public readonly RenderHandler handler;

    protected PixelElement()
    {
        handler = new RenderHandler(GetType().Name);
    }

    internal virtual IEnumerable<PixelElement> Children => Enumerable.Empty<PixelElement>();
}

public sealed class PixelWindow : PixelElement
{
    public PixelElement childElement;

    public bool Attach(PixelElement element)
    {
        if (element == null) return false;
        childElement?.handler.transform.SetParent(null);
        childElement = element;
        element.handler.transform.SetParent(handler.transform);
        return true;
    }

    internal override IEnumerable<PixelElement> Children => childElement == null ? base.Children : new[] { childElement };
}

public sealed class GridPixelElement : PixelElement
{
    internal const int RowHeight = 12;

    public readonly int gridWidth;
    public readonly int gridHeight;
    private readonly PixelElement[] _slots;

    public GridPixelElement(int width, int height)
    {
        gridWidth = width;
        gridHeight = height;
        _slots = new PixelElement[width * height];
    }

    public PixelElement GetElement(int x, int y) => _slots[y * gridWidth + x];

    // Into the first free slot, row by row; false when none is free
    public bool Attach(PixelElement element)
    {
        var i = Array.IndexOf(_slots, null);
        if (i < 0) return false;
        _slots[i] = element;
        element.handler.transform.SetParent(handler.transform);
        return true;
    }

    public void DetachAll()
    {
        for (var i = 0; i < _slots.Length; i++)
        {
            if (_slots[i]?.handler.transform.parent == handler.transform) _slots[i].handler.transform.SetParent(null);
            _slots[i] = null;
        }
    }

    // Lays the elements out: each column as wide as its widest text, each row RowHeight high
    public void Validate()
    {
        var x = 0;
        for (var col = 0; col < gridWidth; col++)
        {
            var width = 0;
            for (var row = 0; row < gridHeight; row++)
            {
                var element = GetElement(col, row);
                if (element == null) continue;
                element.handler.transform.localPosition = new Vector3(x, -row * RowHeight, 0f);
                if (element is RichTextElement text) width = Math.Max(width, text.widthPixels);
            }

            x += width;
        }
    }

    internal override IEnumerable<PixelElement> Children => _slots.Where(s => s != null);
}

public sealed class RichTextElement : PixelElement
{
    internal const int CharWidth = 6;

    private readonly bool _shadow;
    private int _fixedWidth = -1;
    internal string text = "";
    internal RenderHandler.ColorPalette palette;

    public RichTextElement(bool shadow)
    {
        _shadow = shadow;
    }

    // At most limit characters
    public void SetText(string text, int limit, RenderHandler.ColorPalette palette)
    {
        this.text = text.Length > limit ? text.Substring(0, limit) : text;
        this.palette = palette;
    }

    // -1: the text's natural size; the height is one row in this stand-in
    public void SetFixedSize(int width, int height)
    {
        _fixedWidth = width;
    }

    public int widthPixels => _fixedWidth >= 0 ? _fixedWidth : text.Length * CharWidth + (_shadow ? 1 : 0);
}

public sealed class ItemContextHandler
{
    private PixelWindow contextWindow;
    private GameItem currentItem;
    private RenderHandler.ColorPalette textColor = RenderHandler.ColorPalette.White;
    private RenderHandler.ColorPalette textDisabledColor = RenderHandler.ColorPalette.Gray;
    private RenderHandler.ColorPalette textSelectColor = RenderHandler.ColorPalette.Yellow;
    private RenderHandler.ColorPalette textSelectDisabledColor = RenderHandler.ColorPalette.Brown;
    private readonly List<(RichTextElement Element, bool Enabled, Action Action)> _buttons =
        new List<(RichTextElement, bool, Action)>();

    internal bool IsOpen { get; private set; }

    internal PixelWindow Window => contextWindow;

    // The window's column of buttons, top to bottom
    internal List<RichTextElement> Column
    {
        get
        {
            var grid = (GridPixelElement)contextWindow.childElement;
            return Enumerable.Range(0, grid.gridHeight).Select(i => (RichTextElement)grid.GetElement(0, i)).ToList();
        }
    }

    // A right-click: a new window of the game's own buttons in one column at the mouse
    internal void Open(GameItem item)
    {
        Stop(false);
        currentItem = item;
        _buttons.Clear();
        AddButton("Inspect", true, () => Console.WriteLine(
            $"{item.identifier}: {WaterHelper.GetCurrentCapacityML(item)}ml{(GeneralHelper.IsItemOwned(item) ? "" : ", not yours")}"));
        if (item.IsTag("LIQUID_CONTAINER_TAG"))
        {
            AddButton("Empty", item.liquid > 0, () =>
            {
                item.liquid = 0;
                AudioHelper.Play("splash");
            });
        }

        var grid = new GridPixelElement(1, _buttons.Count);
        foreach (var b in _buttons) grid.Attach(b.Element);
        contextWindow = new PixelWindow();
        contextWindow.handler.transform.localPosition = Input.mousePosition;
        contextWindow.Attach(grid);
        IsOpen = true;
        ResetButtonColor();
        EqualizeButtonWidths();
    }

    // The mouse onto a button, or off the menu with null
    internal void Hover(RichTextElement button)
    {
        if (button == null) ResetButtonColor();
        else UpdateSelectButtonColor(button);
    }

    internal void Click(RichTextElement button) => TriggerButton(button);

    public void Stop(bool playSound)
    {
        if (!IsOpen) return;
        IsOpen = false;
        if (playSound) AudioHelper.Play("menu closes");
        OnEventReset();
    }

    private void AddButton(string label, bool enabled, Action action)
    {
        var element = new RichTextElement(true);
        element.handler.gameObject.name = label;
        _buttons.Add((element, enabled, action));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EqualizeButtonWidths()
    {
        foreach (var b in _buttons) b.Element.SetFixedSize(-1, -1);
        var width = _buttons.Max(b => b.Element.widthPixels);
        foreach (var b in _buttons) b.Element.SetFixedSize(width, -1);
        ((GridPixelElement)contextWindow.childElement).Validate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSelectButtonColor(RichTextElement selectedButton) => Paint(selectedButton);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetButtonColor() => Paint(null);

    private void Paint(RichTextElement selectedButton)
    {
        foreach (var b in _buttons)
        {
            var selected = b.Element == selectedButton;
            b.Element.SetText(b.Element.handler.gameObject.name, 100,
                b.Enabled ? (selected ? textSelectColor : textColor) : (selected ? textSelectDisabledColor : textDisabledColor));
        }
    }

    // Only the game's own buttons do something here
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TriggerButton(RichTextElement button)
    {
        var b = _buttons.FirstOrDefault(x => x.Element == button);
        if (b.Element == null || !b.Enabled) return;
        Stop(true);
        b.Action();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEventReset()
    {
        ResetButtonColor();
        contextWindow.handler.gameObject.active = false;
    }
}
