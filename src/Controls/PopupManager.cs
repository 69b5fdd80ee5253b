/*
 * Keeps a vertical stack of notification popups on a canvas inside a user control, sliding each in
 * from one side and out again on removal. The message text identifies a popup. Items being shown,
 * or hidden but not removed, live in _items; removed ones move to _removedItems so the same
 * message can be brought back. Popup, RestorePopup and RemovePopup update these lists under
 * _syncRoot, then queue UI work on the application dispatcher that measures controls, frees space
 * and calls AdjustPopupsPlacement. A Canvas.Top of -1 marks a control not yet placed, so the next
 * layout pass slides it in instead of moving it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Cyvanix.Client.Win.Controls
{
    public class PopupManager
    {
        /// <summary>
        /// Vertical gap added after each visible popup's height when tops are stacked.
        /// </summary>
        private const double PopupsSpacing = 15;
        /// <summary>
        /// Default visibleTime in milliseconds handed to SetupCloseTimer.
        /// </summary>
        private const int DefaultVisibleTime = 5000;

        /// <summary>
        /// Limit for TopPosition plus visible popup heights; MakeFreeSpace hides popups to stay
        /// under it.
        /// </summary>
        private const double MaxAllowedSize = 900;
        
        private static PopupManager _main;

        public static PopupManager Main
        {
            get { return _main; }
            internal set { _main = value; }
        }

        private static PopupManager _chat;

        public static PopupManager Chat
        {
            // Falls back to Main while no chat-specific manager is assigned.
            get { return _chat ?? Main; }
            internal set { _chat = value; }
        }

        #region fields

        /// <summary>
        /// Guards _items, _removedItems and _hiddenMessages, which public methods change on the
        /// calling thread while dispatcher callbacks read them.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Shared length of the slide-in, slide-out and reposition animations.
        /// </summary>
        private readonly TimeSpan _animationDuration = TimeSpan.FromMilliseconds(500);

        // main list of popups
        private readonly LinkedList<PopupItem> _items = new LinkedList<PopupItem>();

        // list of removed popups to resume it if needed
        private readonly LinkedList<PopupItem> _removedItems = new LinkedList<PopupItem>();

        // list of messages which were hidden by user
        private readonly HashSet<string> _hiddenMessages = new HashSet<string>();

        private PopupItemAppearStyle _popupItemAppearStyle;
        private UserControl _popupDialogControl;
        private Canvas _canvas;

        /// <summary>
        /// Top of the first popup slot; every position calculation starts from it.
        /// </summary>
        private double _topPosition;
        #endregion

        internal PopupManager(PopupItemAppearStyle appearStyle, UserControl popupControl)
        {
            _popupItemAppearStyle = appearStyle;
            _popupDialogControl = popupControl;
        }

        #region properties

        public PopupItemAppearStyle PopupItemAppearStyle
        {
            get { return _popupItemAppearStyle; }

            set
            {
                _popupItemAppearStyle = value;

                string styleName = value == PopupItemAppearStyle.Left
                                       ? "PopupManagerControl_PopupControlLeftSideStyle"
                                       : "PopupManagerControl_PopupControlRightSideStyle";

                // Invoke is synchronous, so the setter returns only after the UI thread has
                // applied the style. The side also decides CanvasLeftHidden.
                Dispatcher.Invoke(() => PopupDialogControl.Style = (Style)Application.Current.FindResource(styleName));
            }
        }

        private double CanvasLeftHidden
        {
            get
            {
                // Off-screen Canvas.Left used as the start of a slide-in and the end of a
                // slide-out.
                return this.PopupItemAppearStyle == PopupItemAppearStyle.Left ? -300 : 300;
            }
        }

        public UserControl PopupDialogControl
        {
            get { return _popupDialogControl; }
        }

        private Canvas PopupsCanvas
        {
            // Cached on first use; requires the dialog's content to be a UserControl whose content
            // is the Canvas, or the cast throws.
            get { return (_canvas ?? (_canvas = (Canvas)((UserControl)PopupDialogControl.Content).Content)); }
        }

        private Dispatcher Dispatcher
        {
            // Null when no Application exists; methods that check it then return without doing
            // anything.
            get { return Application.Current == null ? null : Application.Current.Dispatcher; }
        }

        public double TopPosition
        {
            get { return _topPosition; }

            set
            {
                // Small floating-point differences are ignored; a real change re-animates every
                // visible popup to its new top.
                if (Math.Abs(value - _topPosition) > 1e-10)
                {
                    _topPosition = value;
                    AdjustPopupsPlacement();
                }
            }
        }
        #endregion

        /// <summary>
        /// Counts heights of visible items only, without PopupsSpacing.
        /// </summary>
        private double GetPopupsFilledSpace()
        {
            double space = TopPosition;

            lock (_syncRoot)
                foreach (var popupItem in _items)
                    if (popupItem.IsVisible)
                        space += GetDesiredSize(popupItem.Control).Height;
            
            return space;
        }

        /// <summary>
        /// Hides popups with the least time left first. Nothing happens unless the limit would be
        /// exceeded. Then every popup under 1000 ms from auto-close is hidden regardless, and
        /// further ones until the space fits. Example: TopPosition 0, visible heights 400 and 400,
        /// required 200 gives 1000 &gt; 900; hiding one 400 leaves 600, which fits.
        /// </summary>
        private void MakeFreeSpace(double requiredSpace)
        {
            if (GetPopupsFilledSpace() + requiredSpace > MaxAllowedSize)
            {
                List<PopupItem> list;
                lock (_syncRoot) // should create list while locked, cause enumerable will be iterated after unlocking
                    list = _items.OrderBy(di => di.MillisecondsBeforeAutoClose).ToList();

                int i = 0;

                for (; (i < list.Count && list[i].MillisecondsBeforeAutoClose < 1000); i++)
                    list[i].IsVisible = false;

                // Continues from where the first pass stopped and re-measures after every hide,
                // since hidden items no longer count.
                for (; (i < list.Count && GetPopupsFilledSpace() + requiredSpace > MaxAllowedSize); i++)
                    list[i].IsVisible = false;
            }
        }

        /// <summary>
        /// Returns the PopupItem, which serves as the token for RemovePopup and RestorePopup, or
        /// null when there is no dispatcher or the message was suppressed. An item already in
        /// _items is refreshed, one in _removedItems is restored, and only otherwise is a new one
        /// created.
        /// </summary>
        public PopupItem Popup(string message, int visibleTime = DefaultVisibleTime, ImageSource image = null,
                               EventHandler onClick = null, bool removeOnPageChange = false,
                               bool dontReappearIfClosed = false,  string headerText = null, double opacity = 0.95)
        {
            if (Dispatcher == null)
                return null;

            // Once the user clicks such a popup, its message goes into _hiddenMessages, which
            // nothing here clears, so later calls with the same text return null.
            if (dontReappearIfClosed)
            {
                if (onClick != null)
                    throw new ArgumentException("dontReappearIfClosed cannot be used with onClick");

                lock (_syncRoot)
                {
                    if (_hiddenMessages.Contains(message))
                        return null;
                }

                onClick += (s, a) => // save popup as hidden and remove
                {
                    lock (_syncRoot)
                        _hiddenMessages.Add(message);
                    
                    RemovePopup(s);
                };
            }

            PopupItem popupItem;

            lock (_syncRoot)
            {
                // we could remove the same item (or ignore while remove) more than once
                // so, detect popup to resume first in _items, then in _removedItems
                // otherwise could make unwanted changes in UI

                popupItem = _items.SingleOrDefault(i => i.Message == message);

                if (popupItem == null)
                {
                    popupItem = _removedItems.SingleOrDefault(i => i.Message == message);

                    if (popupItem == null)
                    {
                        // create new, add it to _items and display in UI

                        popupItem = new PopupItem(message, image, removeOnPageChange, headerText, opacity);
                        // The item's Closed event reaches RemovePopup with the item as sender.
                        popupItem.Closed += (s, a) => RemovePopup(s);
                        // Added while still locked so a repeat call with the same message,
                        // arriving before the dispatcher callback runs, finds this item instead of
                        // creating a second one.
                        _items.AddLast(popupItem);
                        
                        // Runs later on the UI thread; the caller already has the item before it
                        // appears.
                        Dispatcher.BeginInvoke(() =>
                        {
                            popupItem.OnClick = onClick;
                            
                            // If the item was hidden between queuing and running this, it stays in
                            // _items off the canvas until the same message is popped up again.
                            if (popupItem.IsVisible)
                            {
                                MakeFreeSpace(GetDesiredSize(popupItem.Control).Height);

                                PopupsCanvas.Children.Add(popupItem.Control);

                                // A running Top animation would override SetValue, so it is
                                // cleared first; the -1 then makes AdjustPopupsPlacement treat the
                                // control as new and slide it in.
                                popupItem.Control.BeginAnimation(Canvas.TopProperty, null);
                                popupItem.Control.SetValue(Canvas.TopProperty, -1.0);

                                popupItem.SetupCloseTimer(visibleTime);

                                AdjustPopupsPlacement();
                            }
                        }); 
                    }
                    else
                        RestorePopup(popupItem, visibleTime, onClick);
                }
                else  // popupItem is already in _items
                    Dispatcher.BeginInvoke(() =>
                    {
                        // restart timer

                        // An item hidden by ClearPopups, PageChanging or MakeFreeSpace is put back
                        // as a new popup, unless it was removed meanwhile.
                        bool hidden;
                        lock (_syncRoot)
                            hidden = !popupItem.IsVisible && _items.Contains(popupItem);

                        if (hidden)
                        {
                            MakeFreeSpace(GetDesiredSize(popupItem.Control).Height);
                            popupItem.IsVisible = true;

                            // A popup that was only hidden may still be on the canvas.
                            if (!PopupsCanvas.Children.Contains(popupItem.Control))
                                PopupsCanvas.Children.Add(popupItem.Control);

                            popupItem.Control.BeginAnimation(Canvas.TopProperty, null);
                            popupItem.Control.SetValue(Canvas.TopProperty, -1.0);
                        }

                        // The close timer is restarted only for a popup that is actually showing.
                        if (popupItem.IsVisible)
                        {
                            popupItem.SetupCloseTimer(visibleTime);
                            AdjustPopupsPlacement();
                        }
                    });
                    
            }

            return popupItem;
        }

        public void RestorePopup(object token, int visibleTime = DefaultVisibleTime, EventHandler onClick = null)
        {
            if (Dispatcher == null)
                return;
            
            // A null token or one that is not a PopupItem is ignored.
            var item = token as PopupItem;

            if (item != null)
                // we should postpone the popup one more time to ensure all objects are disposed
                Dispatcher.BeginInvoke(() =>
                {
                    bool exists;
                    lock (_syncRoot)
                        exists = _removedItems.Contains(item);

                    // we could remove the same item more than once, so check _removedItems first
                    if (exists && !PopupsCanvas.Children.Contains(item.Control)) // display item again
                    {
                        MakeFreeSpace(GetDesiredSize(item.Control).Height);

                        // The list move and visibility change happen together under the lock, so
                        // no reader sees the item in both lists.
                        lock (_syncRoot)
                        {
                            _items.AddLast(item);
                            _removedItems.Remove(item);
                            item.IsVisible = true;
                        }

                        PopupsCanvas.Children.Add(item.Control);
                                
                        item.Control.BeginAnimation(Canvas.TopProperty, null);
                        item.Control.SetValue(Canvas.TopProperty, -1.0);

                        item.SetupCloseTimer(visibleTime);
                        item.OnClick = onClick;

                        AdjustPopupsPlacement();
                    }
                });
        }
        
        /// <summary>
        /// Can be called on any thread; the list move happens immediately under the lock, the
        /// slide-out on the dispatcher. A second call for the same item finds it gone from _items
        /// and does nothing.
        /// </summary>
        public void RemovePopup(object token)
        {
            var item = token as PopupItem;
            
            if (item != null)
            {
                bool removed;

                lock (_syncRoot)
                {
                    if (removed = _items.Contains(item))
                    {
                        // The click handler is dropped; RestorePopup assigns a new one.
                        item.OnClick = null;
                        
                        _removedItems.AddLast(item);
                        _items.Remove(item);
                        item.IsVisible = false;
                    }
                }

                if (removed)
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Left is NaN when it was never set, which is read as 0.
                        double left = (double)item.Control.GetValue(Canvas.LeftProperty);
                        
                        if (double.IsNaN(left))
                            left = 0;

                        // Slides out horizontally to CanvasLeftHidden, accelerating as it leaves.
                        var animation = new DoubleAnimation(left, CanvasLeftHidden, _animationDuration)
                                        {
                                            EasingFunction = new PowerEase {Power = 3, EasingMode = EasingMode.EaseIn}
                                        };

                        // After the slide-out the control leaves the canvas and gets the -1 top,
                        // so a later restore slides it in again; the relayout closes the gap it
                        // left.
                        animation.Completed += (a, __) =>
                        {
                            PopupsCanvas.Children.Remove(item.Control);                            
                            item.Control.BeginAnimation(Canvas.TopProperty, null);
                            item.Control.SetValue(Canvas.TopProperty, -1.0);

                            AdjustPopupsPlacement();
                        };

                        item.Control.BeginAnimation(Canvas.LeftProperty, animation);
                    });
            }
        }

        /// <summary>
        /// Hides but does not remove: items stay in _items, so calling Popup with the same message
        /// shows them again. The list is copied under the lock and changed outside it.
        /// </summary>
        public void ClearPopups()
        {
            var items = new List<PopupItem>();

            lock (_syncRoot)
                items.AddRange(_items);
            
            foreach (var item in items)
                item.IsVisible = false;
        }

        /// <summary>
        /// Hides the whole canvas without changing any item's state; RestorePopups reverses it.
        /// </summary>
        public void HidePopups()
        {
            if (Dispatcher == null)
                return;

            Dispatcher.Invoke(() => PopupsCanvas.Visibility = Visibility.Hidden);
        }

        public void RestorePopups()
        {
            if (Dispatcher == null)
                return;
            
            Dispatcher.Invoke(() => PopupsCanvas.Visibility = Visibility.Visible);
        }

        /// <summary>
        /// Hides only items created with removeOnPageChange, in the same hide-but-keep way as
        /// ClearPopups.
        /// </summary>
        public void PageChanging()
        {
            var items = new List<PopupItem>();

            lock (_syncRoot)
                items.AddRange(_items);

            foreach (var item in items)
                if (item.RemoveOnPageChange)
                    item.IsVisible = false;
        }

        #region alignment

        /// <summary>
        /// Returns dictionary with new popups positions in canvas
        /// </summary>
        private Dictionary<PopupItem, double> GetNewPositions()
        {
            // Every item gets an entry; hidden ones take the current y without advancing it.
            // Example: TopPosition 10, visible heights 50 and 30 give tops 10 and 75 (10 + 50 +
            // 15).
            var dict = new Dictionary<PopupItem, double>();

            double y = TopPosition;

            lock (_syncRoot)
                foreach (PopupItem di in _items)
                {
                    dict[di] = y;

                    if (di.IsVisible)
                    {
                        // if we use ActualHeight then positions are changed when message is changed
                        Size s = GetDesiredSize(di.Control);
                        y += s.Height + PopupsSpacing;
                    }
                }

            return dict;
        }
        
        /// <summary>
        /// Returns desired size of UIElement e. Sometimes it cannot be measured by element itself.
        /// </summary>
        private static Size GetDesiredSize(UIElement element)
        {
            // measure desired size
            element.Measure(new Size(Int32.MaxValue, Int32.MaxValue));
            // Measuring against an unbounded size gives the control's natural height, independent
            // of the canvas layout.
            return element.DesiredSize;
        }

        /// <summary>
        /// Returns the bottom position of last element in canvas
        /// </summary>
        private double GetNextY()
        {
            // Same accumulation as GetNewPositions, so the result is the y just below the last
            // visible popup plus one spacing.
            double y = TopPosition;

            lock (_syncRoot)
                foreach (var di in _items)
                    if (di.IsVisible)
                    {
                        Size s = GetDesiredSize(di.Control);
                        y += s.Height + PopupsSpacing;
                    }

            return y;
        }

        private void AdjustPopupsPlacement()
        {
            var dict = GetNewPositions();

            // Touches controls while locked, so it must run on the UI thread; the nested locks in
            // GetNextY re-enter the same monitor.
            lock (_syncRoot)
                foreach (PopupItem di in _items)
                    if (di.IsVisible)
                    {
                        double currentTop = (double)di.Control.GetValue(Canvas.TopProperty);
                        
                        if (double.IsNaN(currentTop))
                            currentTop = 0;

                        if (currentTop < 0) // first calculation, still hidden popup
                        {
                            // set top and animate notification to appear

                            double y = GetNextY() - GetDesiredSize(di.Control).Height - PopupsSpacing;

                            di.Control.SetValue(Canvas.TopProperty, y);

                            // Only Left is animated on appearance; the top is set directly above.
                            var animation = new DoubleAnimation(CanvasLeftHidden, 0, _animationDuration)
                                            {
                                                EasingFunction = new PowerEase {Power = 3, EasingMode = EasingMode.EaseOut}
                                            };

                            di.Control.BeginAnimation(Canvas.LeftProperty, animation);
                        }
                        else
                        {
                            double newTop;
                            // Every item has an entry, so each visible placed popup animates from
                            // its current top to its computed one.
                            if (dict.TryGetValue(di, out newTop))
                            {
                                var animation = new DoubleAnimation(currentTop, newTop, _animationDuration)
                                                {
                                                    EasingFunction =
                                                        new PowerEase {Power = 3, EasingMode = EasingMode.EaseInOut}
                                                };

                                di.Control.BeginAnimation(Canvas.TopProperty, animation);
                            }
                        }
                    }
        }

        #endregion
    }
}
