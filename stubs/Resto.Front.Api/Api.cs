// Stand-in of the host's API (Resto.Front.Api): only the members the plug-in calls, shaped as it calls them.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        /// <summary>Set by the host before it creates the plug-in.</summary>
        public static IOperationService Operations { get; set; }
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        IProduct GetProductById(Guid productId);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IClient TryGetClientByPhone(string phone);
        IClient CreateClient(string phone);
        ICredentials GetCredentials();
        IEditSession CreateEditSession();
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService)> editAction);
        void AddClientToOrder(ICredentials credentials, IOrder order, IClient client);
        void RemoveOrderClient(IOrder order);
        void AddNotificationMessage(string message);
        void AddErrorMessage(string message);
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IProductSize
    {
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IUser
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        IReadOnlyList<IOrderProductItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IUser Cashier { get; }
        IUser Waiter { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        IOrderType OrderType { get; }
    }

    public interface IOrderType
    {
        OrderServiceTypes OrderServiceType { get; }
    }

    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryPickUp,
    }

    public interface IOrderProductItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
    }

    public interface IOrderGuestItem
    {
    }

    public enum OrderItemCourse
    {
        UndefinedCourse,
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        PaymentTypeKind Kind { get; }
    }

    public enum PaymentTypeKind
    {
        Cash,
        Card,
        External,
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>Changes are queued and applied together by <see cref="SubmitChanges"/>.</summary>
    public interface IEditSession
    {
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
        void ChangeOrderIikoCard5Coupon(string coupon, IOrder order);
        void AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize productSize, OrderItemCourse course, Guid? id = null, decimal? productPrice = null);
        void AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData, object chequeAdditionalInfo, IPaymentType paymentType, IOrder order);
        void SubmitChanges(IOperationService operationService);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class ConstraintViolationException : Exception
    {
    }
}
