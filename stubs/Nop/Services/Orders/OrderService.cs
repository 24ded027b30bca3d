// Stand-in for nopCommerce (Nop.Services.Orders): orders with their items and notes, return requests and
// reward points, in memory.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Core.Domain.Customers
{
    /// <summary>One change of a customer's reward points in a store</summary>
    public partial class RewardPointsHistory : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public int Points { get; set; }
        public string Message { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Services.Orders
{
    public partial interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
        Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);
        /// <summary>Orders not deleted, newest first</summary>
        Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task<OrderItem> GetOrderItemByIdAsync(int orderItemId);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        /// <summary>Text of the note as shown to a person</summary>
        string FormatOrderNoteText(OrderNote orderNote);
    }

    public partial class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        #region Orders

        public virtual Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public virtual Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds) => _orderRepository.GetByIdsAsync(orderIds ?? []);

        public virtual Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber)
            => Task.FromResult(string.IsNullOrEmpty(customOrderNumber) ? null
                : _orderRepository.Table.FirstOrDefault(order => order.CustomOrderNumber == customOrderNumber));

        public virtual async Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false)
        {
            var query = _orderRepository.Table.Where(order => !order.Deleted
                && (storeId == 0 || order.StoreId == storeId)
                && (customerId == 0 || order.CustomerId == customerId)
                && (!createdFromUtc.HasValue || createdFromUtc.Value <= order.CreatedOnUtc)
                && (!createdToUtc.HasValue || createdToUtc.Value >= order.CreatedOnUtc)
                && (osIds == null || osIds.Count == 0 || osIds.Contains(order.OrderStatusId))
                && (psIds == null || psIds.Count == 0 || psIds.Contains(order.PaymentStatusId))
                && (ssIds == null || ssIds.Count == 0 || ssIds.Contains(order.ShippingStatusId)));

            return await query.OrderByDescending(order => order.CreatedOnUtc).ThenByDescending(order => order.Id)
                .ToPagedListAsync(pageIndex, pageSize, getOnlyTotalCount);
        }

        public virtual async Task InsertOrderAsync(Order order) => await _orderRepository.InsertAsync(order);

        public virtual async Task UpdateOrderAsync(Order order) => await _orderRepository.UpdateAsync(order);

        #endregion

        #region Items and notes

        public virtual Task<OrderItem> GetOrderItemByIdAsync(int orderItemId) => _orderItemRepository.GetByIdAsync(orderItemId);

        public virtual Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
        {
            IList<OrderItem> items = _orderItemRepository.Table.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToList();
            return Task.FromResult(items);
        }

        public virtual Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null)
        {
            IList<OrderNote> notes = _orderNoteRepository.Table
                .Where(note => note.OrderId == orderId && (!displayToCustomer.HasValue || note.DisplayToCustomer == displayToCustomer.Value))
                .OrderByDescending(note => note.CreatedOnUtc).ThenByDescending(note => note.Id).ToList();
            return Task.FromResult(notes);
        }

        public virtual async Task InsertOrderNoteAsync(OrderNote orderNote) => await _orderNoteRepository.InsertAsync(orderNote);

        public virtual string FormatOrderNoteText(OrderNote orderNote)
        {
            ArgumentNullException.ThrowIfNull(orderNote);
            // The stub returns the raw note, or an empty string for null; nopCommerce passes the
            // text through its HTML formatter, which turns line breaks into break tags.
            return orderNote.Note ?? string.Empty;
        }

        #endregion
    }

    public partial interface IReturnRequestService
    {
        /// <summary>Return requests, newest first</summary>
        Task<IPagedList<ReturnRequest>> SearchReturnRequestsAsync(int storeId = 0, int customerId = 0, int orderItemId = 0,
            ReturnRequestStatus? rs = null, int pageIndex = 0, int pageSize = int.MaxValue);
    }

    public partial class ReturnRequestService : IReturnRequestService
    {
        private readonly IRepository<ReturnRequest> _returnRequestRepository;

        public ReturnRequestService(IRepository<ReturnRequest> returnRequestRepository)
        {
            _returnRequestRepository = returnRequestRepository;
        }

        public virtual async Task<IPagedList<ReturnRequest>> SearchReturnRequestsAsync(int storeId = 0, int customerId = 0, int orderItemId = 0,
            ReturnRequestStatus? rs = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var statusId = (int?)rs;
            return await _returnRequestRepository.Table
                .Where(request => (storeId == 0 || request.StoreId == storeId)
                    && (customerId == 0 || request.CustomerId == customerId)
                    && (orderItemId == 0 || request.OrderItemId == orderItemId)
                    && (!statusId.HasValue || request.ReturnRequestStatusId == statusId.Value))
                .OrderByDescending(request => request.CreatedOnUtc).ThenByDescending(request => request.Id)
                .ToPagedListAsync(pageIndex, pageSize);
        }
    }

    public partial interface IRewardPointService
    {
        /// <summary>Sum of the customer's reward points in the store</summary>
        Task<int> GetRewardPointsBalanceAsync(int customerId, int storeId);
    }

    public partial class RewardPointService : IRewardPointService
    {
        private readonly IRepository<RewardPointsHistory> _rewardPointsHistoryRepository;

        public RewardPointService(IRepository<RewardPointsHistory> rewardPointsHistoryRepository)
        {
            _rewardPointsHistoryRepository = rewardPointsHistoryRepository;
        }

        /// <summary>
        /// The stub sums every history row for that customer and store; nopCommerce reads the
        /// balance kept on the newest record, leaves out points that are not yet active or have
        /// expired, and can pool points across all stores by a setting.
        /// </summary>
        public virtual Task<int> GetRewardPointsBalanceAsync(int customerId, int storeId)
            => Task.FromResult(_rewardPointsHistoryRepository.Table.Where(history => history.CustomerId == customerId && history.StoreId == storeId).Sum(history => history.Points));
    }
}
