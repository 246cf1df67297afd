/*
 * Defines the permission name strings of the spare-part module as nested classes of string
 * constants. Each name is built by joining segments with dots. GroupName plus an area segment
 * gives the area's Default, and each action appends one more segment to that Default; for example,
 * Products.Create is "SparePartManagement.Products.Create". RequestForms adds another level, so
 * its nested classes build their Default from RequestForms.Default.
 */
namespace Jalrinix.SparePartManagement.Permissions;

public static class SparePartManagementPermissions
{
    /// <summary>
    /// Root prefix of every name below; changing it changes every permission string derived in this
    /// class.
    /// </summary>
    public const string GroupName = "SparePartManagement";

    public static class Products
    {
        public const string Default = GroupName + ".Products";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class ProductCategories
    {
        public const string Default = GroupName + ".ProductCategories";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class ProductFactories
    {
        public const string Default = GroupName + ".ProductFactories";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class Suppliers
    {
        public const string Default = GroupName + ".Suppliers";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    public static class Tags
    {
        public const string Default = GroupName + ".Tags";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }

    /// <summary>
    /// Uses Update where the other areas use Edit, so this name ends in ".StoreBox.Update".
    /// </summary>
    public static class StoreBox
    {
        public const string Default = GroupName + ".StoreBox";
        public const string Create = Default + ".Create";
        public const string Update = Default + ".Update";
        public const string Delete = Default + ".Delete";
    }

    /// <summary>
    /// Defines only a Lookup action besides Default, giving
    /// "SparePartManagement.RoomStocks.Lookup".
    /// </summary>
    public static class RoomStocks
    {
        public const string Default = GroupName + ".RoomStocks";
        public const string Lookup = Default + ".Lookup";
    }

    /// <summary>
    /// Has only the Default name and no action names.
    /// </summary>
    public static class Inventories
    {
        public const string Default = GroupName + ".Inventories";
    }

    /// <summary>
    /// Creation is split into two actions by direction, CreateInStore and CreateOutStore, and there
    /// is a Cancel action in place of Edit.
    /// </summary>
    public static class StoreForms
    {
        public const string Default = GroupName + ".StoreForms";
        public const string CreateInStore = Default + ".CreateInStore";
        public const string CreateOutStore = Default + ".CreateOutStore";
        public const string Cancel = Default + ".Cancel";
        public const string Delete = Default + ".Delete";
    }

    public static class RequestForms
    {
        public const string Default = GroupName + ".RequestForms";

        public static class Request
        {
            /// <summary>
            /// Names RequestForms.Default explicitly, because a bare Default here would refer to
            /// this constant itself; the result is "SparePartManagement.RequestForms.Request".
            /// </summary>
            public const string Default = RequestForms.Default + ".Request";
            /// <summary>
            /// Within this nested class, Default resolves to Request.Default, so this is
            /// "SparePartManagement.RequestForms.Request.Create".
            /// </summary>
            public const string Create = Default + ".Create";
            public const string Edit = Default + ".Edit";
            public const string Delete = Default + ".Delete";
        }

        public static class Plan
        {
            /// <summary>
            /// Built the same way as Request, giving "SparePartManagement.RequestForms.Plan".
            /// </summary>
            public const string Default = RequestForms.Default + ".Plan";
            public const string Create = Default + ".Create";
            public const string Edit = Default + ".Edit";
            public const string Delete = Default + ".Delete";
        }

        public static class Purchase
        {
            /// <summary>
            /// Gives "SparePartManagement.RequestForms.Purchase", with the same three actions as
            /// its siblings.
            /// </summary>
            public const string Default = RequestForms.Default + ".Purchase";
            public const string Create = Default + ".Create";
            public const string Edit = Default + ".Edit";
            public const string Delete = Default + ".Delete";
        }

        public static class Move
        {
            public const string Default = RequestForms.Default + ".Move";
            public const string Create = Default + ".Create";
            public const string Edit = Default + ".Edit";
            public const string Delete = Default + ".Delete";
            /// <summary>
            /// Move is the only RequestForms child with a fourth action; it yields
            /// "SparePartManagement.RequestForms.Move.Request".
            /// </summary>
            public const string Request = Default + ".Request";
        }
    }

    public static class StoreCheckForms
    {
        public const string Default = GroupName + ".StoreCheckForms";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
        /// <summary>
        /// Adds a Submit action on top of create, edit and delete, giving
        /// "SparePartManagement.StoreCheckForms.Submit".
        /// </summary>
        public const string Submit = Default + ".Submit";
    }

    public static class StoreCheckPlans
    {
        public const string Default = GroupName + ".StoreCheckPlans";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }
}
