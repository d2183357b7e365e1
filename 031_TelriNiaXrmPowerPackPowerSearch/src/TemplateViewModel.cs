/*
 * View model holding two observable collections, one of FilterItem and one of ResultItem. Both are
 * created empty in the constructor and exposed through getters only, so bindings always see the
 * same instances. Initialize registers the BMP, GIF, JPEG and PNG decoders with ImageTools and
 * then appends thirteen fixed filter entries. Results stays empty. Calling Initialize again
 * appends the entries a second time.
 */
using System;
using System.Collections.ObjectModel;
using ImageTools;
using ImageTools.IO;
using ImageTools.IO.Bmp;
using ImageTools.IO.Gif;
using ImageTools.IO.Jpeg;
using ImageTools.IO.Png;


namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    public class TemplateViewModel
    {
        private ObservableCollection<FilterItem> _filterItems;
        private ObservableCollection<ResultItem> _results;

        public TemplateViewModel()
        {
            _filterItems = new ObservableCollection<FilterItem>();
            _results = new ObservableCollection<ResultItem>();
        }

        public ObservableCollection<FilterItem> FilterItems
        {
            get { return _filterItems; }
        }

        public ObservableCollection<ResultItem> Results
        {
            get { return _results; }
        }

        public void Initialize()
        {
            // Decoders are registered before any ExtendedImage is built, so readers for these
            // formats are in place when the image below gets its source.
            Decoders.AddDecoder<BmpDecoder>();
            Decoders.AddDecoder<GifDecoder>();
            Decoders.AddDecoder<JpegDecoder>();
            Decoders.AddDecoder<PngDecoder>();

            // This one ExtendedImage instance is shared by every entry, so a change to it shows in
            // all thirteen.
            ExtendedImage extendedImage = new ExtendedImage();
            extendedImage.UriSource = new Uri("_controlImagesBR/account.png", UriKind.Relative);
            FilterItem filterItem;

            // 1
            filterItem = new FilterItem() { IncludeInSearch = false, TypeName = "All", Image = extendedImage, ImageUrl = "_controlImagesBR/account.png" };
            // Only this first entry, "All", starts excluded from the search, and it is the only
            // one given an ImageUrl.
            _filterItems.Add(filterItem);

            // 2
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Accounts", Image = extendedImage };
            // Type names repeat: Accounts appears six times, Activities four times and Campaign
            // twice, and each occurrence is a separate item.
            _filterItems.Add(filterItem);

            // 3
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Activities", Image = extendedImage };
            _filterItems.Add(filterItem);

            // 4
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Accounts", Image = extendedImage };
            _filterItems.Add(filterItem);

            // 5
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Campaign", Image = extendedImage };
            _filterItems.Add(filterItem);

            // 6
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Accounts", Image = extendedImage };
            _filterItems.Add(filterItem);

            // 7
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Activities", Image = extendedImage };
            _filterItems.Add(filterItem);

            // 8
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Accounts", Image = extendedImage };
            _filterItems.Add(filterItem);

            // 9
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Activities", Image = extendedImage };
            _filterItems.Add(filterItem);

            // 10
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Accounts", Image = extendedImage };
            _filterItems.Add(filterItem);

            // 11
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Campaign", Image = extendedImage };
            _filterItems.Add(filterItem);

            // 12
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Accounts", Image = extendedImage };
            _filterItems.Add(filterItem);

            // 13
            filterItem = new FilterItem() { IncludeInSearch = true, TypeName = "Activities", Image = extendedImage };
            // If the collection was empty before the call, FilterItems now holds thirteen items.
            _filterItems.Add(filterItem);
        }
    }
}
