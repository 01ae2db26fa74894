/*
 * Typed extension over IServiceProvider.GetService that looks up the service by T and casts the
 * result.
 */
using System;
using TorteBex.Library;

namespace Dormevan.LPort.Trf;

[ToLibrary("TorteBex.Library")]
public static class ServiceProviderHlp
{
    public static T GetService<T>(this IServiceProvider serviceProvider) =>
        (T)serviceProvider.GetService(typeof(T))!;
}
