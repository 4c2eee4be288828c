namespace Shared.Client.Logic.Components.Ui.Types
{
    public class ErrorMessage : UiAction
    {
        /// <summary>
        /// A UI action carrying only a text for the user.
        /// </summary>
        public ErrorMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
