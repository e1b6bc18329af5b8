/*
 * Lists account actions and the outcomes reported after applying one.
 */
namespace GarvoVan.Api.Server;

internal enum AccountChange {
	ResetPassword,
	Enable,
	Disable,
}

internal enum AccountChangeResult {
	Updated,
	UnknownAccount,
	ProtectedAdministrator,
}
