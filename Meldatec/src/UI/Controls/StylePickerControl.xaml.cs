/*
 * Lets the user pick one style from a collection, narrowed by category and by search text, with
 * every list driven through dependency properties and their change callbacks. Assigning Styles
 * builds StyleLookup, a set of sorted per-category bins, and the Categories array, then selects
 * the first combo-box entry. The combo handler sets StylesForCategory, whose callback clears the
 * search box and copies the array into FilteredStylesForCategory. Typing in the search box sets
 * SearchFilter, whose callback narrows StylesForCategory into FilteredStylesForCategory.
 * SelectedStyle follows non-null list-box selections and is pushed back into the list box after
 * each category or filter change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Meldatec.Collections;

namespace Meldatec.UI.Controls {
    [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.String.ToLower")]
    [SuppressMessage("Microsoft.Globalization", "CA1309:UseOrdinalStringComparison", MessageId = "System.String.Compare(System.String,System.String,System.Boolean)")]
    public partial class StylePickerControl {
        /// <summary>
        /// Pseudo-category placed first in Categories and keyed in StyleLookup to every style in
        /// Styles, so combo index 0 shows the whole collection.
        /// </summary>
        private const string AllCategories = "All Categories";

        /// <summary>
        /// Clears the search box; it is enabled only while SearchFilter is non-empty.
        /// </summary>
        public static readonly RoutedUICommand ClearSearchCommand;

        public static readonly DependencyProperty StyleCacheProperty;
        public static readonly DependencyProperty StylesProperty;
        public static readonly DependencyProperty ThumbnailTypeProperty;
        public static readonly DependencyProperty CategoriesProperty;
        public static readonly DependencyProperty StyleLookupProperty;
        public static readonly DependencyProperty StylesForCategoryProperty;
        public static readonly DependencyProperty FilteredStylesForCategoryProperty;
        public static readonly DependencyProperty ThumbnailSizeProperty;
        public static readonly DependencyProperty SearchFilterProperty;
        public static readonly DependencyProperty PreselectedStyleProperty;
        public static readonly DependencyProperty SelectedStyleProperty;

        /// <summary>
        /// Registers each property with its default and change callback. Categories, StyleLookup,
        /// FilteredStylesForCategory, ThumbnailSize and SelectedStyle have no callback, so setting
        /// them runs no code in this class. SearchFilter starts as an empty string rather than
        /// null, and ThumbnailSize starts at 120.
        /// </summary>
        static StylePickerControl() {
            StyleCacheProperty = DependencyProperty.Register("StyleCache", typeof(Utilities.StyleCache), typeof(StylePickerControl), new UIPropertyMetadata(null, OnStyleCacheChanged));
            StylesProperty = DependencyProperty.Register("Styles", typeof(SynchronizedObservableCollection<ObjectModel.ServiceStyle>), typeof(StylePickerControl), new UIPropertyMetadata(null, OnStylesChanged));
            ThumbnailTypeProperty = DependencyProperty.Register("ThumbnailType", typeof(ObjectModel.StyleThumbnailType), typeof(StylePickerControl), new UIPropertyMetadata(ObjectModel.StyleThumbnailType.Square, OnThumbnailTypeChanged));
            CategoriesProperty = DependencyProperty.Register("Categories", typeof(string[]), typeof(StylePickerControl), new UIPropertyMetadata(null));
            StyleLookupProperty = DependencyProperty.Register("StyleLookup", typeof(MeldatecUtilities.DictionaryList<string, ObjectModel.ServiceStyle>), typeof(StylePickerControl), new UIPropertyMetadata(null));
            StylesForCategoryProperty = DependencyProperty.Register("StylesForCategory", typeof(ObjectModel.ServiceStyle[]), typeof(StylePickerControl), new UIPropertyMetadata(null, OnStylesForCategoryChanged));
            FilteredStylesForCategoryProperty = DependencyProperty.Register("FilteredStylesForCategory", typeof(ObjectModel.ServiceStyle[]), typeof(StylePickerControl), new UIPropertyMetadata(null));
            ThumbnailSizeProperty = DependencyProperty.Register("ThumbnailSize", typeof(double), typeof(StylePickerControl), new UIPropertyMetadata(120D));
            SearchFilterProperty = DependencyProperty.Register("SearchFilter", typeof(string), typeof(StylePickerControl), new UIPropertyMetadata(string.Empty, OnSearchFilterChanged));
            PreselectedStyleProperty = DependencyProperty.Register("PreselectedStyle", typeof(ObjectModel.ServiceStyle), typeof(StylePickerControl), new UIPropertyMetadata(null, OnPreselectedStyleChanged));
            SelectedStyleProperty = DependencyProperty.Register("SelectedStyle", typeof(ObjectModel.ServiceStyle), typeof(StylePickerControl), new UIPropertyMetadata(null));

            ClearSearchCommand = new RoutedUICommand("Clear search filter", "ClearSearchCommand", typeof(StylePickerControl));
        }

        public StylePickerControl() {
            InitializeComponent();

            // The binding sits on this control, so the command reaches these handlers when raised
            // from this control or from an element inside it.
            CommandBindings.Add(new CommandBinding(ClearSearchCommand,
                ClearSearchCommand_Executed, ClearSearchCommand_CanExecute));

            Loaded += StylePickerControl_Loaded;
            Unloaded += StylePickerControl_Unloaded;
        }

        private void StylePickerControl_Loaded(object sender, RoutedEventArgs e) {
            StyleListBox.InvalidateMeasure();
        }

        private void StylePickerControl_Unloaded(object sender, RoutedEventArgs e) {
            // Only the cache's Weaken is called on unload; the StyleCache property keeps its
            // value.
            if (null != StyleCache)
                StyleCache.Weaken();
        }

        public Utilities.StyleCache StyleCache {
            get { return (Utilities.StyleCache)GetValue(StyleCacheProperty); }
            set { SetValue(StyleCacheProperty, value); }
        }
        /// <summary>
        /// Forwards the new cache to the StyleCacheAccessor in the control's resources, which must
        /// exist and be of that type because the cast result is used unchecked. Thumbnails are
        /// enqueued on the cache only in OnStylesChanged, so the enqueue happens there only when
        /// StyleCache is assigned before Styles.
        /// </summary>
        private static void OnStyleCacheChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            StylePickerControl Picker = sender as StylePickerControl;
            if (null == Picker)
                return;

            Utilities.StyleCacheAccessor accessor = Picker.Resources["StyleCacheAccessor"] as Utilities.StyleCacheAccessor;
            accessor.StyleCache = Picker.StyleCache;
        }

        public SynchronizedObservableCollection<ObjectModel.ServiceStyle> Styles {
            get { return (SynchronizedObservableCollection<ObjectModel.ServiceStyle>)GetValue(StylesProperty); }
            set { SetValue(StylesProperty, value); }
        }
        /// <summary>
        /// Rebuilds everything derived from Styles. A null collection resets the combo box, lookup
        /// and categories. Otherwise it builds a new lookup and category list, clears the search,
        /// selects the first category and, if a cache is set, enqueues the current thumbnail type.
        /// The lookup is built only here, so it is rebuilt only when the Styles property itself is
        /// replaced.
        /// </summary>
        private static void OnStylesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            StylePickerControl Picker = sender as StylePickerControl;
            if (null == Picker)
                return;

            SynchronizedObservableCollection<ObjectModel.ServiceStyle> styles = args.NewValue as SynchronizedObservableCollection<ObjectModel.ServiceStyle>;
            if (null == styles) {
                Picker.CategoryComboBox.SelectedIndex = -1; // this "serves" to empty the list box, too (most likely because it is bound using the ItemSource property)
                Picker.StyleLookup = null;
                Picker.Categories = null;
                return;
            }

            // Each style is filed under its own Category and that category is offered to the list,
            // which already holds AllCategories, so that entry stays at index 0.
            MeldatecUtilities.DictionaryList<string, ObjectModel.ServiceStyle> styleLookup = new MeldatecUtilities.DictionaryList<string, ObjectModel.ServiceStyle>();
            MeldatecUtilities.FastLookupList<string> categories = new MeldatecUtilities.FastLookupList<string>();
            
            categories.Add(AllCategories);

            foreach (ObjectModel.ServiceStyle style in styles) {
                categories.AddIfNeeded(style.Category);
                styleLookup.Add(style.Category, style);
            }
            // Added after the loop, so the AllCategories bin holds the whole collection; it is
            // sorted along with the other bins.
            styleLookup.Add(AllCategories, styles.ToArray()); // an "All Categories" category
            // Sorts each bin in place with StyleComparison. Only the lists change, not the keys,
            // so the enumeration over Keys is not disturbed.
            foreach (string category in styleLookup.Keys) {
                List<ObjectModel.ServiceStyle> categoryBin = styleLookup[category];
                categoryBin.Sort(StyleComparison);
            }

            Picker.StyleLookup = styleLookup;
            Picker.Categories = categories.ToArray();

            // Clearing the text resets SearchFilter through SearchTextBox_TextChanged before the
            // first category is chosen.
            Picker.SearchTextBox.Text = string.Empty;
            Picker.CategoryComboBox.SelectedIndex = 0; // this will "serve" to set the "StylesForCategory" ("FilteredStylesForCategoryProperty" too), too

            // Runs last, after the lookup and lists are in place, and is skipped when no cache is
            // set.
            if (null != Picker.StyleCache)
                Picker.StyleCache.EnqueueThumbnailType(Picker.ThumbnailType);
        }

        public ObjectModel.StyleThumbnailType ThumbnailType {
            get { return (ObjectModel.StyleThumbnailType)GetValue(ThumbnailTypeProperty); }
            set { SetValue(ThumbnailTypeProperty, value); }
        }
        /// <summary>
        /// Pushes the new type to the accessor, then makes each realized item's thumbnail image
        /// re-read its Source binding, so visible images change without rebuilding the list.
        /// </summary>
        private static void OnThumbnailTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            StylePickerControl Picker = sender as StylePickerControl;
            if (null == Picker)
                return;

            Utilities.StyleCacheAccessor accessor = Picker.Resources["StyleCacheAccessor"] as Utilities.StyleCacheAccessor;
            accessor.ThumbnailType = Picker.ThumbnailType;

            for (int index = 0; index < Picker.StyleListBox.Items.Count; index++) {
                // In a virtualizing list only realized items have containers; ContainerFromIndex
                // returns null for the rest, and those are skipped.
                ListBoxItem item = Picker.StyleListBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                if (null == item)
                    continue; // a missing item (probably outside the view) is normal

                ContentPresenter presenter = Utilities.WpfUtils.FindChild<ContentPresenter>(item); // why this doesn't work directly from item like the next line is beyond me
                // The item template must define an Image named RealImage with a binding on Source.
                // FindName needs the template's ContentPresenter as its scope, which is why the
                // presenter is found first.
                Image imageControl = item.ContentTemplate.FindName("RealImage", presenter) as Image; // if this fails, most likely the UI definition has been changed
                Debug.Assert(null != imageControl);
                imageControl.GetBindingExpression(Image.SourceProperty).UpdateTarget();
            }
        }

        /// <summary>
        /// Case-insensitive, current-culture comparison of SimpleName used to sort each bin; for
        /// example "beta" and "Alpha" sort as Alpha, then beta.
        /// </summary>
        private static int StyleComparison(ObjectModel.ServiceStyle x, ObjectModel.ServiceStyle y) {
            return string.Compare(x.SimpleName, y.SimpleName, true);
        }

        public string[] Categories {
            get { return (string[])GetValue(CategoriesProperty); }
            set { SetValue(CategoriesProperty, value); }
        }
        public MeldatecUtilities.DictionaryList<string, ObjectModel.ServiceStyle> StyleLookup {
            get { return (MeldatecUtilities.DictionaryList<string, ObjectModel.ServiceStyle>)GetValue(StyleLookupProperty); }
            set { SetValue(StyleLookupProperty, value); }
        }
        public ObjectModel.ServiceStyle[] StylesForCategory {
            get { return (ObjectModel.ServiceStyle[])GetValue(StylesForCategoryProperty); }
            set { SetValue(StylesForCategoryProperty, value); }
        }
        /// <summary>
        /// Clearing the search text goes through SearchTextBox_TextChanged, which resets
        /// SearchFilter. The direct assignment then makes FilteredStylesForCategory equal the new
        /// array even when the text was already empty and no TextChanged fired.
        /// </summary>
        private static void OnStylesForCategoryChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            StylePickerControl Picker = sender as StylePickerControl;
            if (null == Picker)
                return;

            Picker.SearchTextBox.Text = string.Empty;

            Picker.FilteredStylesForCategory = args.NewValue as ObjectModel.ServiceStyle[];
        }
        public ObjectModel.ServiceStyle[] FilteredStylesForCategory {
            get { return (ObjectModel.ServiceStyle[])GetValue(FilteredStylesForCategoryProperty); }
            set { SetValue(FilteredStylesForCategoryProperty, value); }
        }
        public double ThumbnailSize {
            get { return (double)GetValue(ThumbnailSizeProperty); }
            set { SetValue(ThumbnailSizeProperty, value); }
        }
        public string SearchFilter {
            get { return (string)GetValue(SearchFilterProperty); }
            set { SetValue(SearchFilterProperty, value); }
        }
        /// <summary>
        /// Narrows StylesForCategory to the styles whose SimpleName or FullName contains the
        /// filter, ignoring case. For example, "Sun" becomes "sun" and keeps a style named
        /// "Sunset". An empty filter or a null category list passes StylesForCategory through
        /// unchanged, null included.
        /// </summary>
        private static void OnSearchFilterChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            StylePickerControl Picker = sender as StylePickerControl;
            if (null == Picker)
                return;

            string filter = args.NewValue as string;

            if (string.IsNullOrEmpty(filter) || null == Picker.StylesForCategory) {
                Picker.FilteredStylesForCategory = Picker.StylesForCategory;
            }
            else {
                filter = filter.ToLowerInvariant();

                ObjectModel.ServiceStyle[] filteredStyles = Picker.StylesForCategory;
                // Both names are lowered on every test, so each style needs a non-null SimpleName
                // and FullName.
                Predicate<ObjectModel.ServiceStyle> matchFound = delegate(ObjectModel.ServiceStyle style) {
                    return (style.SimpleName.ToLowerInvariant().Contains(filter))
                        || (style.FullName.ToLowerInvariant().Contains(filter));
                };
                // FindAll returns a new array that keeps the sorted order, and an empty array
                // rather than null when nothing matches.
                filteredStyles = Array.FindAll(filteredStyles, matchFound);

                Picker.FilteredStylesForCategory = filteredStyles;
            }

            // SelectedStyle survives a filter that hides its item, because
            // StyleListBox_SelectionChanged ignores null selections. Once the style shows again,
            // it is put back here.
            if (null != Picker.SelectedStyle) {
                // handle changes to the "filter" and/or enumeration collections
                // these will cause the SelectedItem to be unselected
                if (null == Picker.StyleListBox.SelectedItem)
                    Picker.StyleListBox.SelectedItem = Picker.SelectedStyle;
            }
        }
        public ObjectModel.ServiceStyle PreselectedStyle {
            get { return (ObjectModel.ServiceStyle)GetValue(PreselectedStyleProperty); }
            set { SetValue(PreselectedStyleProperty, value); }
        }
        /// <summary>
        /// Copies PreselectedStyle into SelectedStyle, selects it in the list and scrolls to it.
        /// SelectedStyle is set even if the current list cannot show the style; the category and
        /// filter handlers push it back into the list later.
        /// </summary>
        private static void OnPreselectedStyleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
            StylePickerControl Picker = sender as StylePickerControl;
            if (null == Picker)
                return;

            Picker.SelectedStyle = Picker.PreselectedStyle;
            Picker.StyleListBox.SelectedItem = Picker.SelectedStyle; // hopefully this doesn't trigger a change in CategoryComboBox.SelectedItem
            Picker.ScrollToSelected(); // as long as the prior line doesn't change CategoryComboBox.SelectedItem, this should happen AFTER FilteredStylesForCategory is changed; seems to work either way, though
        }
        public ObjectModel.ServiceStyle SelectedStyle {
            get { return (ObjectModel.ServiceStyle)GetValue(SelectedStyleProperty); }
            set { SetValue(SelectedStyleProperty, value); }
        }

        /// <summary>
        /// Shows the chosen category's bin as a fresh array copy; a null selection, as when Styles
        /// is cleared, empties StylesForCategory. Each Categories entry was added alongside a
        /// StyleLookup entry, so the indexer finds a bin.
        /// </summary>
        private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            string category = CategoryComboBox.SelectedItem as string;

            if (null == category) {
                StylesForCategory = null;
                SearchTextBox.Text = string.Empty;
            }
            else {
                StylesForCategory = StyleLookup[category].ToArray();
                SearchTextBox.Text = string.Empty;
            }

            // After the lists are replaced, puts the remembered SelectedStyle back into the list
            // box if the swap dropped the selection. It scrolls to the style even when the
            // selection was kept.
            if (null != SelectedStyle) {
                // handle changes to the category and/or enumeration collections
                // these will cause the SelectedItem to be unselected
                if (null == StyleListBox.SelectedItem)
                    StyleListBox.SelectedItem = SelectedStyle;
                
                ScrollToSelected();
            }
        }

        private void ClearSearchCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = true;
            // Checks SearchFilter, the trimmed text, so a box holding only spaces leaves the
            // command disabled.
            e.CanExecute = !string.IsNullOrEmpty(SearchFilter);
        }
        private void ClearSearchCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            e.Handled = true;

            // The change goes through SearchTextBox_TextChanged, which empties SearchFilter and so
            // restores the unfiltered list.
            SearchTextBox.Text = string.Empty;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            // Trimming means " sun " filters the same as "sun", and adding spaces alone leaves
            // SearchFilter unchanged, so the filter does not run again.
            SearchFilter = SearchTextBox.Text.Trim();
        }

        private void StyleListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Only non-null selections update SelectedStyle; a selection cleared by a category or
            // filter change leaves it intact, and the restore steps in the category and filter
            // handlers depend on this.
            ObjectModel.ServiceStyle style = StyleListBox.SelectedItem as ObjectModel.ServiceStyle;
            if (null != style)
                SelectedStyle = style;
        }

        private void ScrollToSelected() {
            // Does nothing when no style is selected.
            if (null != SelectedStyle)
                StyleListBox.ScrollIntoView(SelectedStyle);
        }
    }
}
