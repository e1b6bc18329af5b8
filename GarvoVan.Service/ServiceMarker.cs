/*
 * Declares an empty public class; it has no members or behavior.
 */
namespace GarvoVan.Service;

public class ServiceMarker
{
}
