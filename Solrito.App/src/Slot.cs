/*
 * A place in a layout that holds one child, built on demand. Set takes a key that stands for
 * everything the child shows and a builder: the builder runs only when the key differs from the
 * one the current child was built for, and a null key leaves the place empty. Clear empties it and
 * forgets the key, so the next Set builds again whatever its key.
 */
using System.Windows;
using System.Windows.Controls;

namespace Solrito.App;

internal sealed class Slot : Decorator
{
    private string? key;

    public void Set(string? key, Func<UIElement> build)
    {
        if (key != null && key == this.key) return;
        // The old child leaves first, so the builder may place elements that it held.
        Clear();
        if (key == null) return;
        Child = build();
        this.key = key;
    }

    public void Clear()
    {
        Child = null;
        key = null;
    }
}
