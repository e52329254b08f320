//? ScrollViewer.VerticalOffset in view space; bound lookahead; keyboard + reduced-motion paging.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;

namespace Bottle.Windows.App.Views;

/// Page continuation for item lists: bounded edge lookahead and viewport
/// anchoring. A viewport anchor is captured from the
/// actual visible container and reprojected deterministically after a load;
/// load intent comes from keyboard/wheel/manipulation/scrollbar paths, never
/// from transient viewport-plus-range measurements.
internal static class ScrollPageView
{
    /// Scroll viewer inside the view's composed template.
    internal static ScrollViewer FindScroll(DependencyObject root)
    {
        // Depth-first search that counts the root itself, so a view that is already a ScrollViewer
        // is returned as is. Otherwise the first viewer found in child order wins.
        if (root is ScrollViewer direct)
            return direct;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            if (FindScroll(VisualTreeHelper.GetChild(root, index)) is { } found)
                return found;
        }
        return null;
    }

    /// Identity of the first visible item whose realized container still
    /// lands inside the visible viewport, with its vertical position,
    /// expressed in the same coordinate space restore will read
    /// (ScrollViewer.VerticalOffset; a xamlRoot different from the
    /// scroll viewer's would silently compose screen coordinates). We
    /// measure the ListViewItem — not its inner content presenter,
    /// whose bounds are inset by the item template's padding and thus
    /// under-report a tall item (for example a media-bearing message)
    /// occupying the viewport.
    internal sealed record Anchor(string Key, double Y);

    internal static Anchor Capture(ItemsControl view, System.Func<object, string> key)
    {
        var scroll = FindScroll(view);
        if (scroll is null)
            return null;
        foreach (var item in view.Items)
        {
            var stringKey = key(item);
            if (stringKey is null)
                continue;
            // Skip items with no realized container, a collapsed (zero-height) container, or a
            // container in another XamlRoot. TransformToVisual across roots would not give offsets
            // in the viewer's space.
            if (Container(view, item) is not { } container || container.ActualHeight <= 0 || container.XamlRoot != scroll.XamlRoot)
                continue;
            var position = container.TransformToVisual(scroll).TransformPoint(default);
            // Partial overlap counts. A container at Y = -30 with height 50 still shows 20 px, so
            // it becomes the anchor.
            if (position.Y + container.ActualHeight > 0 && position.Y < scroll.ViewportHeight)
                return new Anchor(stringKey, position.Y);
        }
        return null;
    }

    /// Realize the anchored item when the collection mutation has not
    /// already done so, then project its new position
    /// back so it lands where the viewer was reading.
    internal static void Restore(ItemsControl view, Anchor anchor, System.Func<object, string> key)
    {
        if (anchor is null || FindScroll(view) is not { } scroll)
            return;
        var stringKey = anchor.Key;
        // If the anchored item left the collection, nothing is restored and the offset stays where
        // the mutation put it.
        if (System.Linq.Enumerable.Cast<object>(view.Items).FirstOrDefault(item => key(item) == stringKey) is not { } target)
            return;
        // Layout is flushed before ScrollIntoView so the new items are measured. It is flushed
        // again afterwards so the target's container is realized and positioned before it is
        // measured.
        view.UpdateLayout();
        if (view is ListViewBase list)
            list.ScrollIntoView(target, ScrollIntoViewAlignment.Leading);
        view.UpdateLayout();
        if (Container(view, target) is { } container && container.ActualHeight > 0 && container.XamlRoot == scroll.XamlRoot)
        {
            var position = container.TransformToVisual(scroll).TransformPoint(default);
            // The offset moves by the item's drift. With offset 400, the item now at Y = 250 and
            // captured at Y = 100, the new offset is 550. The value is clamped at 0, and animation
            // is disabled so the jump is not visible.
            scroll.ChangeView(null, System.Math.Max(0, scroll.VerticalOffset + position.Y - anchor.Y), null, true);
        }
    }

    /// <summary>
    /// Items can be containers themselves; only otherwise is the generated container looked up.
    /// </summary>
    private static FrameworkElement Container(ItemsControl view, object item)
        => item as ListViewItem ?? view.ContainerFromItem(item) as FrameworkElement;

    /// Older content needs upward intent. Newer content needs downward
    /// intent; there is no automatic jump to Bottom and no second visible
    /// waiting model. Keyboard and reduced-motion users use the same
    /// gestures. The generation guard drops a load that outlived its scope.
    internal static void Attach(FrameworkElement view, bool older, System.Func<bool> available, System.Func<System.Threading.Tasks.Task> load, System.Func<long> generation = null)
    {
        // Each Attach call keeps its own state in these locals, shared by every handler below.
        ScrollViewer hooked = null;
        var loading = false;
        var loadGeneration = -1L;
        var intent = false;
        var direction = 0;
        var start = 0d;
        var combo = view as ComboBox;
        if (combo is not null)
        {
            // Deferred because the popup's items are not laid out yet when DropDownOpened fires.
            combo.DropDownOpened += (_, _) => combo.DispatcherQueue.TryEnqueue(HookCombo);
            // Re-hooks when the popup's scroll viewer has not been found yet or has been unloaded.
            combo.LayoutUpdated += (_, _) => { if (hooked is null || !hooked.IsLoaded) HookCombo(); };
        }
        else
        {
            view.Loaded += (_, _) => Hook(FindScroll(view));
        }
        // handledEventsToo is true so that arrow and paging keys the list already consumed still
        // count as intent.
        view.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(async (_, e) =>
        {
            if (hooked is null || e.Key is not (VirtualKey.PageUp or VirtualKey.PageDown or VirtualKey.Home or VirtualKey.End or VirtualKey.Up or VirtualKey.Down))
                return;
            intent = true;
            direction = e.Key is VirtualKey.PageUp or VirtualKey.Home or VirtualKey.Up ? -1 : 1;
            await Maybe(hooked);
        }), true);
        return;

        void HookCombo()
        {
            if (!combo.IsDropDownOpen)
                return;
            // SelectedIndex -1 maps to index 0. The walk climbs from an item container to the
            // popup's enclosing ScrollViewer.
            for (DependencyObject node = combo.ContainerFromIndex(System.Math.Max(0, combo.SelectedIndex)) ?? combo.ContainerFromIndex(0); node is not null; node = VisualTreeHelper.GetParent(node))
            {
                if (node is not ScrollViewer scroll)
                    continue;
                Hook(scroll);
                return;
            }
        }

        void Hook(ScrollViewer scroll)
        {
            // Guards against adding duplicate handlers to the same viewer. Handlers left on an
            // earlier viewer are ignored by the scroll != hooked check in Maybe.
            if (scroll is null || scroll == hooked)
                return;
            hooked = scroll;
            scroll.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(async (_, e) =>
            {
                // A positive wheel delta scrolls up, which points toward older content.
                var delta = e.GetCurrentPoint(scroll).Properties.MouseWheelDelta;
                if (delta == 0)
                    return;
                intent = true;
                direction = delta > 0 ? -1 : 1;
                await Maybe(scroll);
            }), true);
            // Touch drags have no stable direction yet when
            // DirectManipulationStarted fires, so remember where the user
            // grabbed and let Completed (and ViewChanged) supply one.
            scroll.DirectManipulationStarted += (_, _) => { intent = true; direction = 0; start = scroll.VerticalOffset; };
            scroll.DirectManipulationCompleted += async (_, _) => await Maybe(scroll);
            // A press on the scrollbar records intent without a direction. The direction then
            // comes from how far the offset has moved from start.
            scroll.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
            {
                for (DependencyObject pressed = e.OriginalSource as DependencyObject; pressed is not null; pressed = VisualTreeHelper.GetParent(pressed))
                {
                    if (pressed is not Microsoft.UI.Xaml.Controls.Primitives.ScrollBar)
                        continue;
                    intent = true;
                    direction = 0;
                    start = scroll.VerticalOffset;
                    return;
                }
            }), true);
            // ViewChanged fires on every offset change, including ones the app causes, so it only
            // loads while intent is still set.
            scroll.ViewChanged += async (_, _) => await Maybe(scroll);
        }

        async System.Threading.Tasks.Task Maybe(ScrollViewer scroll)
        {
            // Without a generation source every load shares epoch 0.
            var epoch = generation?.Invoke() ?? 0;
            // A load still running in the same generation blocks a new one. A load from an older
            // generation does not, so a new scope can load at once.
            if (scroll != hooked || !view.IsLoaded || view.ActualHeight <= 0
                || view is ComboBox box && !box.IsDropDownOpen || !intent
                || loading && loadGeneration == epoch || !available())
                return;
            // Undirected gestures (drag, scrollbar) take their direction from the movement since
            // the grab.
            var step = direction == 0 ? System.Math.Sign(scroll.VerticalOffset - start) : direction;
            // A grab with no movement counts as a push toward this list's own edge, so dragging
            // while already at the edge still loads.
            if (step == 0 && direction == 0)
                step = older ? -1 : 1;
            // Loads only within 80 px of the matching edge. For the older list, offset 50 while
            // moving up loads; offset 120 does not.
            if (older ? step >= 0 || scroll.VerticalOffset > 80 : step <= 0 || scroll.ScrollableHeight - scroll.VerticalOffset > 80)
                return;
            // Intent is cleared before awaiting, so the ViewChanged events the load produces
            // cannot chain into another load.
            intent = false;
            loading = true;
            loadGeneration = epoch;
            try
            {
                await load();
            }
            finally
            {
                // Only the generation that set loading may clear it. A stale load finishing must
                // not unlock a newer one.
                if (loadGeneration == epoch)
                    loading = false;
            }
        }
    }
}
