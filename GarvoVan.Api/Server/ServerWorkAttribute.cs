/*
 * A data-free marker attribute that can decorate only methods.
 */
using Microsoft.AspNetCore.Mvc.Filters;

namespace GarvoVan.Api.Server;

[AttributeUsage(AttributeTargets.Method)]
public sealed class ServerWorkAttribute : Attribute;
