using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;

namespace SailPlayPlugin.App.Models
{
    /// <summary>
    /// The SailPlay user checked in to an order.
    /// </summary>
    public class CheckinData
    {
        public string UserPhone { get; set; }

        public decimal? TotalPoints { get; set; }

        /// <summary>
        /// Finds the host's guest with the check-in phone, or creates one; <see langword="null"/> without a phone.
        /// </summary>
        public IClient TryGetOrCreateIikoGuestFromThis(IOperationService operationService)
        {
            if (string.IsNullOrWhiteSpace(UserPhone))
            {
                return null;
            }

            return operationService.TryGetClientByPhone(UserPhone) ?? operationService.CreateClient(UserPhone);
        }
    }
}
