/*
 * Reacts to nopCommerce order events by recording or undoing the order's tax in Stripe Tax through
 * StripeTaxManager. A placed order creates a tax transaction, while a refund, a void, a change to
 * Cancelled status or a deletion reverses it, with a reason constant telling these cases apart.
 * Every handler first ignores events without an order and then returns unless the plugin is the
 * active tax provider. Creating a transaction also stops when the license is expired or its status
 * cannot be read. Results and errors reach the plugin logger only while the debug setting is on.
 */
using MelveVo.Plugin.Tax.StripeTax.Logger;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Tax;
using Stripe.Tax;

namespace MelveVo.Plugin.Tax.StripeTax.Services
{
    /// <summary>
    /// Represents plugin event consumer
    /// </summary>
    public class EventConsumer : IConsumer<EntityDeletedEvent<Order>>,
        IConsumer<OrderStatusChangedEvent>,
        IConsumer<OrderPlacedEvent>,
        IConsumer<OrderRefundedEvent>,
        IConsumer<OrderVoidedEvent>
    {
        #region Fields

        /// <summary>
        /// Performs every Stripe call, each returning a transaction and an error string, and the
        /// log lines treat the transaction as possibly null.
        /// </summary>
        protected readonly StripeTaxManager _stripeTaxManager;
        protected readonly StripeTaxProSettings _stripeTaxSettings;
        protected readonly ICustomerService _customerService;
        protected readonly ITaxPluginManager _taxPluginManager;
        protected readonly ZENDATRALogger _zendatraLogger;

        /// <summary>
        /// Consulted only by the order-placed handler, which reads the license status before a
        /// transaction is created.
        /// </summary>
        protected readonly TestDataPlugin _vsn;

        #endregion

        #region Ctor

        public EventConsumer(StripeTaxManager stripeTaxManager,
            StripeTaxProSettings stripeTaxSettings,
            ICustomerService customerService,
            ITaxPluginManager taxPluginManager,
            ZENDATRALogger zendatraLogger,
            TestDataPlugin vsn)
        {
            _stripeTaxManager = stripeTaxManager;
            _stripeTaxSettings = stripeTaxSettings;
            _customerService = customerService;
            _taxPluginManager = taxPluginManager;
            _zendatraLogger = zendatraLogger;
            _vsn = vsn;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Log a debug message if debugging is enabled
        /// </summary>
        protected async Task LogMessageAsync(string message)
        {
            // Gated on showDebugInfo rather than EnableLogging, so with debug info off the outcome
            // of each Stripe call, including its error text, is discarded.
            if (_stripeTaxSettings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Create a transaction reversal
        /// </summary>
        protected async Task ReverseAsync(Order order, string reason)
        {
            (Transaction reversalTransaction, string error) = await _stripeTaxManager.ReverseOrderTaxTransactionAsync(order,
                null, reason: reason);
            // The reversal's Id is read null-conditionally because the call may return no
            // transaction alongside an error.
            await LogMessageAsync($"Creating a transaction reversal {reason} for OrderID:{order.Id} Order#:{order.CustomOrderNumber} Stripe Tx Reversal:[{reversalTransaction?.Id}] {error}");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handle an order placed event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
        {
            // An event without an order is ignored before any service is called.
            if (eventMessage.Order == null)
                return;

            // The order's customer is loaded so the active-plugin check is made for that customer,
            // while the other handlers check without one.
            var customer = await _customerService.GetCustomerByIdAsync(eventMessage.Order.CustomerId);
            if (!await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName, customer))
                return;

            try
            {
                // Only Expired and TrialExpired stop creation, and any other status lets it
                // proceed.
                LicenseStatus licenseStatus = await _vsn.GetLicenseStatusAsync();
                if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
                    return;
            }
            catch
            {
                // Any exception while reading the license is handled like an expired license, so
                // no transaction is created and nothing is logged.
                return;
            }

            // Create a tax transaction
            (Transaction tx, string error) = await _stripeTaxManager.CreateOrderTaxTransactionAsync(eventMessage.Order);

            await LogMessageAsync($"Creating a transaction for OrderID:{eventMessage.Order.Id} Order#:{eventMessage.Order.CustomOrderNumber} - Stripe Tx:[{tx?.Id}][{tx?.Reference}] {error}");
        }

        /// <summary>
        /// Handle an order refunded event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
        {
            if (eventMessage.Order == null)
                return;

            // Reverse the tax transaction on a refund for the full order
            if (!await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName))
                return;

            (Transaction reversalTransaction, string error) = await _stripeTaxManager.ReverseOrderTaxTransactionAsync(eventMessage.Order, eventMessage.Amount, StripeTaxProDefaults.ReasonRefund);
            // The reversal above hands the manager the event's refunded amount, whereas void,
            // cancel and delete pass null through ReverseAsync, and this log line records that
            // amount instead of the order number.
            await LogMessageAsync($"Creating a transaction reversal for OrderID:{eventMessage.Order.Id} Amount:{eventMessage.Amount} Stripe Tx Reversal:[{reversalTransaction?.Id}] {error}");
        }

        /// <summary>
        /// Handle an order voided event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        public async Task HandleEventAsync(OrderVoidedEvent eventMessage)
        {
            if (eventMessage.Order == null)
                return;

            // Reverse the tax transaction on a void for the full order
            if (!await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName))
                return;
            // Unlike the refund path, no amount is passed, only the void reason.
            await ReverseAsync(eventMessage.Order, StripeTaxProDefaults.ReasonVoid);
        }

        /// <summary>
        /// Handle an order status changed event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
        {
            if (eventMessage.Order == null)
                return;

            // Reverse the transaction if the order status changed to cancelled
            if (eventMessage.Order.OrderStatus != OrderStatus.Cancelled)
                return;
            // The status test runs first, so status changes other than to Cancelled return without
            // a plugin lookup.
            if (!await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName))
                return;

            await ReverseAsync(eventMessage.Order, StripeTaxProDefaults.ReasonOrderCancelled);
        }

        /// <summary>
        /// Handle an order deleted event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        public async Task HandleEventAsync(EntityDeletedEvent<Order> eventMessage)
        {
            // Deleted-entity events carry the order in Entity rather than in an Order property.
            if (eventMessage.Entity == null)
                return;

            if (!await _taxPluginManager.IsPluginActiveAsync(StripeTaxProDefaults.SystemName))
                return;

            // The deleted order object from the event is still used for the reversal, so its Id
            // and number appear in the log.
            await ReverseAsync(eventMessage.Entity, StripeTaxProDefaults.ReasonOrderDeleted);
        }

        #endregion
    }
}
