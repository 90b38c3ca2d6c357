// Stand-in of the host (the point-of-sale front end): a small in-memory host that keeps products, payment types,
// guests and orders, and applies an edit session's changes on SubmitChanges. Not the real host.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api
{
    public class FrontHost : IOperationService
    {
        private readonly ICredentials credentials = new Credentials();
        private bool editsCurrentOrder;

        public List<Product> Products { get; } = new();
        public List<PaymentType> PaymentTypes { get; } = new();
        public List<Client> Clients { get; } = new();
        public List<Order> Orders { get; } = new();
        public List<string> Notifications { get; } = new();
        public List<string> Errors { get; } = new();

        /// <summary>The order held open on the host's screen: only <see cref="TryEditCurrentOrder"/> may edit it.</summary>
        public Order CurrentOrder { get; set; }

        /// <summary>Creates the plug-in the way the host does: the operations are set first.</summary>
        public T StartPlugin<T>() where T : IFrontPlugin, new()
        {
            PluginContext.Operations = this;
            return new T();
        }

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Order {orderId} not found.");

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(order => order.Id == orderId);

        /// <summary>
        /// includeDeleted is ignored in this stub, which never deletes an order; the real host's
        /// GetOrders adds deleted orders when it is true.
        /// </summary>
        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed) => Orders.Where(order => includeClosed || order.CloseTime == null).ToList();

        public IProduct GetProductById(Guid productId) => Products.FirstOrDefault(product => product.Id == productId) ?? throw new EntityNotFoundException($"Product {productId} not found.");

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public IClient TryGetClientByPhone(string phone) => Clients.FirstOrDefault(client => client.Phone == phone);

        public IClient CreateClient(string phone)
        {
            var client = new Client { Phone = phone };
            Clients.Add(client);
            return client;
        }

        public ICredentials GetCredentials() => credentials;

        public IEditSession CreateEditSession() => new EditSession();

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            ((Order)GetOrderById(order.Id)).ExternalData.TryGetValue(key, out string value) ? value : null;

        public bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService)> editAction)
        {
            if (CurrentOrder == null)
            {
                return false;
            }

            var editor = (FrontHost)MemberwiseClone();
            editor.editsCurrentOrder = true;
            editAction((CurrentOrder, editor));
            return true;
        }

        public void AddClientToOrder(ICredentials credentials, IOrder order, IClient client)
        {
            if (credentials != this.credentials)
            {
                throw new UnauthorizedAccessException("Unknown credentials.");
            }

            Edit(order).Client = client;
        }

        public void RemoveOrderClient(IOrder order) => Edit(order).Client = null;

        public void AddNotificationMessage(string message) => Notifications.Add(message);

        public void AddErrorMessage(string message) => Errors.Add(message);

        internal Order Edit(IOrder order)
        {
            if (order.Id == CurrentOrder?.Id && !editsCurrentOrder)
            {
                throw new EntityAlreadyInUseException($"Order {order.Number} is open on the screen.");
            }

            return (Order)GetOrderById(order.Id);
        }

        private class Credentials : ICredentials
        {
        }

        private class EditSession : IEditSession
        {
            private readonly List<(IOrder order, Action<Order> change)> changes = new();

            public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order) => changes.Add((order, o => o.ExternalData[key] = value));

            public void ChangeOrderIikoCard5Coupon(string coupon, IOrder order) => changes.Add((order, o => o.Coupon = coupon));

            /// <summary>
            /// productSize and course are ignored in this stub, and a missing price falls back to
            /// the product's Price; the real host applies the size and course to the new item.
            /// </summary>
            public void AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize productSize, OrderItemCourse course, Guid? id = null, decimal? productPrice = null) =>
                changes.Add((order, o => o.Items.Add(new OrderItem { Id = id ?? Guid.NewGuid(), Product = product, Amount = amount, Price = productPrice ?? ((Product)product).Price, Guest = guest })));

            /// <summary>
            /// isProcessed, additionalData and chequeAdditionalInfo are dropped in this stub, which
            /// stores only type and sum, whereas the real host keeps them on the payment.
            /// </summary>
            public void AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData, object chequeAdditionalInfo, IPaymentType paymentType, IOrder order) =>
                changes.Add((order, o => o.Payments.Add(new PaymentItem { Type = paymentType, Sum = sum })));

            public void SubmitChanges(IOperationService operationService)
            {
                // Every order is checked before any change is applied, so a refused submit changes nothing.
                var edits = changes.Select(item => (order: ((FrontHost)operationService).Edit(item.order), item.change)).ToList();
                changes.Clear();
                edits.ForEach(item => item.change(item.order));
            }
        }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    public class Client : IClient
    {
        public string Phone { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class Guest : IOrderGuestItem
    {
        public string Name { get; set; }
    }

    public class OrderItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public IOrderGuestItem Guest { get; set; }
    }

    public class OrderType : IOrderType
    {
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public List<IOrderProductItem> Items { get; } = new();
        public List<IPaymentItem> Payments { get; } = new();
        public List<IOrderGuestItem> Guests { get; } = new();
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public IUser Cashier { get; set; }
        public IUser Waiter { get; set; }
        public IClient Client { get; set; }
        public string Coupon { get; set; }
        public Dictionary<string, string> ExternalData { get; } = new();

        IReadOnlyList<IOrderProductItem> IOrder.Items => Items;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
        IReadOnlyList<IOrderGuestItem> IOrder.Guests => Guests;
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public IOrderType OrderType { get; set; }
    }
}
