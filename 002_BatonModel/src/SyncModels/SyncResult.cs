/*
 * Reports an outcome that starts as failure with an empty message.
 */
namespace Baton.Model.SyncModels
{
    public class SyncResult
    {
        public bool Success { get; set; } = false;
        public string Message { get; set; } = "";
    }
}
