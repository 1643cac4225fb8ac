/*
 * Plain holder for an id, passive data, a success flag and a message.
 */
namespace Sylebex.Plugin.Payment.Services.Data
{
    public class SylebexTransaction
    {
        public string Id { get; set; }
        public string PassiveData { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
