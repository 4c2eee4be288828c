using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts
{
    /// <summary>
    /// A client update: "ready" to install at the next start once answered, or "show-link" to a
    /// package the user installs.
    /// </summary>
    public class NewClientUpdateAction : UiAction
    {
        public string UpdateState { get; set; }
        public string UpdateLink { get; set; }
    }

    public class SignedInStatusAction : UiAction
    {
        public SignedInStatusAction(string displayName, string controller, string routes)
        {
            DisplayName = displayName;
            Controller = controller;
            Routes = routes;
        }

        public string DisplayName { get; }
        public string Controller { get; }
        public string Routes { get; }
    }
}
