/*
 * Form states: CreateAsync sets SendOut, Received or Return, and CancelAsync sets Invalid.
 */
namespace Jalrinix.SparePartManagement.StoreForms;

public enum StoreFormStatus
{
    Draft = 0,
    SendOut = 1,
    Received = 2,
    Return = 3,
    Invalid = 4
}
