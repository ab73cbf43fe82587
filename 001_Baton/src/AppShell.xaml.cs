/*
 * Shell whose constructor registers the "Chat" route, so navigating by that name opens
 * ChattingPage.
 */
using Baton.Chat;

namespace Baton
{
    public partial class AppShell : Shell
    {
        public AppShell(HttpClient httpClient)
        {
            InitializeComponent();

            Routing.RegisterRoute("Chat", typeof(ChattingPage));
        }
    }
}
