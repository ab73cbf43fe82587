using Baton.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace Baton.ViewModels
{
    /// <summary>
    /// The app's font size (12 to 18 on the settings slider). A change is stored, applied to the
    /// application resources the label styles read, and announced to the pages that lay out by it.
    /// </summary>
    public class AppSettingViewModel : ObservableObject
    {
        private const string FontSizeKey = "AppFontSize";
        private double _appFontSize;

        public AppSettingViewModel()
        {
            // 16 is App.xaml's size when nothing is stored yet.
            _appFontSize = Preferences.Get(FontSizeKey, 16.0);
            ApplyResources(_appFontSize);
        }

        public double AppFontSize
        {
            get => _appFontSize;
            set
            {
                if (!SetProperty(ref _appFontSize, value)) return;

                Preferences.Set(FontSizeKey, value);
                ApplyResources(value);
                WeakReferenceMessenger.Default.Send(new FontSizeChangedMessage(value));
            }
        }

        private static void ApplyResources(double size)
        {
            var resources = Application.Current?.Resources;
            if (resources == null) return;

            resources["AppFontSize"] = size;
            resources["AppFontSizePlus2"] = size + 2;
            resources["AppFontSizeMinus2"] = size - 2;
        }
    }
}
