/*
 * Enums naming each call's form fields; SailPlayClient's ParamNames maps every member to its field
 * name, e.g. PointsSum to "points".
 */
namespace Awesome.Iiko.SailPlayClients.Params
{
    public enum CreatePurchaseParam
    {
        OrderNum,
        Promocodes,
        PointsSum,
        Cart,
        Verbose,
        PurchaseAttributes,
    }

    public enum UserIdParam
    {
        Phone,
    }

    public enum CalcParam
    {
        Phone,
        Promocodes,
        Cart,
        Verbose,
    }
}
