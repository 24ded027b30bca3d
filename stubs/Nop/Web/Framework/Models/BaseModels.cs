// Stand-in for nopCommerce (Nop.Web.Framework.Models): base records of the view models and the DataTables grid
// paging (a grid posts draw, start and length; it reads data, draw, recordsFiltered and recordsTotal).
using Nop.Core;

namespace Nop.Web.Framework.Models
{
    public partial record BaseNopModel
    {
    }

    public partial record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    public partial record BaseSearchModel : BaseNopModel
    {
        /// <summary>Request counter of the grid, echoed back</summary>
        public string Draw { get; set; }

        /// <summary>Index of the first row of the page</summary>
        public int Start { get; set; }

        /// <summary>Rows per page</summary>
        public int Length { get; set; } = 15;

        /// <summary>Page number, from 1</summary>
        public int Page => Length > 0 ? Start / Length + 1 : 1;

        public int PageSize => Length > 0 ? Length : int.MaxValue;

        public string AvailablePageSizes { get; set; }

        public void SetGridPageSize(int pageSize = 15, string availablePageSizes = "15, 50, 100")
        {
            Start = 0;
            Length = pageSize;
            AvailablePageSizes = availablePageSizes;
        }
    }

    public abstract partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public string Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class ModelExtensions
    {
        /// <summary>Fills the grid model: the rows from <paramref name="dataFillFunction"/>, the totals from the page</summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            ArgumentNullException.ThrowIfNull(listModel);

            var data = new List<TModel>();
            await foreach (var model in dataFillFunction())
                data.Add(model);

            listModel.Data = data;
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;

            return listModel;
        }
    }
}
