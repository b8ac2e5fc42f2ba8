using AntDesign;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SharedFrontend.InternalAPI;

namespace SharedFrontend.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// One API client for the whole app, so that the headers it holds reach every call.
    /// </summary>
    public static IServiceCollection AddSharedFrontend(this IServiceCollection services, IConfiguration configuration) =>
        services.AddSingleton<IAPIClient>(new APIClient(new HttpClient { BaseAddress = new Uri(configuration.GetApiBaseAddress()) }));
}

public static class ConfigurationExtensions
{
    public static string GetApiBaseAddress(this IConfiguration configuration) => configuration["ApiBaseAddress"]!;

    public static string GetHubConnection(this IConfiguration configuration) => configuration["HubConnection"]!;
}
