/*
 * Plain data holders for two report results: SaleInfo is one row of the sales report, and
 * tagStyleInfo is one colour and size of a style for tag printing. Property names keep the
 * upper-case column names. The prices, quantities and amounts are decimal. Dates, times and codes
 * are strings, so their format is whatever the code that fills them puts in.
 */
namespace Selrezo.Was.Project.ErpReport.Models
{
    /// <summary>
    /// One row of the sales report (PRO_BI_SALEINFO).
    /// </summary>
    public class SaleInfo
    {
        public string DT_SALE { get; set; }
        public string CD_SALEBILL { get; set; }
        public string CD_SHOP { get; set; }
        public string DS_SHOP { get; set; }
        public string DS_POSNO { get; set; }
        public string CD_STYLE { get; set; }
        public string DS_STYLE { get; set; }
        public string CD_COLOR { get; set; }
        public string DS_COLOR { get; set; }
        public string CD_SIZE { get; set; }
        public string DS_STYLE_ETC { get; set; }
        /// <summary>
        /// UN_RETAIL, UN_ACSALE, QT_SALE and AM_ACSALE are the only numeric fields of a sale row.
        /// </summary>
        public decimal UN_RETAIL { get; set; }
        public decimal UN_ACSALE { get; set; }
        public decimal QT_SALE { get; set; }
        public decimal AM_ACSALE { get; set; }
        public string TRANSACTION_DATETIME { get; set; }
        public string EAN_CODE { get; set; }
        public string MATERIAL_CODE { get; set; }
        public string DELTA_DATA_FLAG { get; set; }
        /// <summary>
        /// TAX_AMOUNT is a string, unlike the amounts above.
        /// </summary>
        public string TAX_AMOUNT { get; set; }
        public string TRANSACTION_TYPE_ENGLISH { get; set; }
    }

    /// <summary>
    /// One colour and size of a style, for tag printing.
    /// </summary>
    public class tagStyleInfo
    {
        public string CD_STYLE { get; set; }
        public string DS_STYLE { get; set; }
        /// <summary>
        /// DS_DEGREE is decimal, although the other DS_ fields are strings.
        /// </summary>
        public decimal DS_DEGREE { get; set; }
        public string CD_COLOR { get; set; }
        public string DS_COLOR { get; set; }
        public string CD_SIZETYPE { get; set; }
        public string DS_SIZETYPE { get; set; }
        public string CD_SIZE { get; set; }
        /// <summary>
        /// UN_TAG and QT_PLAN, together with DS_DEGREE, are the only numeric fields of a tag row.
        /// </summary>
        public decimal UN_TAG { get; set; }
        public decimal QT_PLAN { get; set; }
        public string CD_SUPPLIER { get; set; }
        public string DS_SUPPLIER { get; set; }
        public string DS_STYLEBARCODE { get; set; }
        public string CD_COUNTRY { get; set; }
        public string DS_COUNTRY { get; set; }
        public string CD_BRAND { get; set; }
        public string DS_BRAND { get; set; }
        public string CD_YEAR { get; set; }
        public string DS_YEAR { get; set; }
        public string CD_SEASON { get; set; }
        public string DS_SEASON { get; set; }
        public string DS_MIX { get; set; }
    }
}
