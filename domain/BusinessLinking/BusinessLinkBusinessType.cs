/*
 * Lists the kinds of document a business link can join, with explicit values 0 to 6.
 */
namespace Jalrinix.SparePartManagement.BusinessLinking;

public enum BusinessLinkBusinessType
{
    InStoreForm = 0,
    OutStoreForm = 1,
    ReturnStoreForm = 2,
    CheckForm = 3,
    StoreCheckJob = 4,
    StoreCheckPlan = 5,
    RequestForm = 6
}
