/*
 * Displays a given image in a modal page, and the close button pops that page off the modal
 * navigation stack.
 */
namespace Baton.Organization;

public partial class ImagePreviewPage : ContentPage
{
    public ImagePreviewPage(ImageSource source)
    {
        InitializeComponent();
        FullImage.Source = source;
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }
}
