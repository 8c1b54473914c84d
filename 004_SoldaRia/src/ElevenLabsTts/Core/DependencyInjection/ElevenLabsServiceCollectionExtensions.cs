using ElevenLabsTts.Core.Configuration;
using ElevenLabsTts.Core.Persistence;
using ElevenLabsTts.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElevenLabsTts.Core.DependencyInjection;

/// <summary>
/// Registers ElevenLabs TTS services with a dependency injection container.
/// </summary>
public static class ElevenLabsServiceCollectionExtensions
{
    private const string HttpClientName = "ElevenLabsTts";

    /// <summary>
    /// Environment variable that, when set to an absolute URI, replaces <see cref="ElevenLabsOptions.BaseUrl"/>.
    /// </summary>
    public const string BaseUrlEnvironmentVariable = "ELEVENLABS_BASE_URL";

    /// <summary>
    /// Registers <see cref="ElevenLabsClient"/>, <see cref="VoiceCatalogService"/>, and configuration
    /// reading from the default <see cref="ElevenLabsOptions"/> binding.
    /// </summary>
    /// <param name="services">Service collection to update.</param>
    /// <returns>The same service collection.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> is null.</exception>
    public static IServiceCollection AddElevenLabsTts(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddOptions<ElevenLabsOptions>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<ElevenLabsOptions>, ElevenLabsOptionsValidation>());
        return AddElevenLabsTtsServices(services);
    }

    /// <summary>
    /// Registers <see cref="ElevenLabsClient"/>, <see cref="VoiceCatalogService"/>, and configured options.
    /// </summary>
    /// <param name="services">Service collection to update.</param>
    /// <param name="configureOptions">Delegate that configures ElevenLabs options.</param>
    /// <returns>The same service collection.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="services"/> or <paramref name="configureOptions"/> is null.
    /// </exception>
    public static IServiceCollection AddElevenLabsTts(
        this IServiceCollection services,
        Action<ElevenLabsOptions> configureOptions)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configureOptions);

        services
            .AddOptions<ElevenLabsOptions>()
            .Configure(configureOptions);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<ElevenLabsOptions>, ElevenLabsOptionsValidation>());

        return AddElevenLabsTtsServices(services);
    }

    private static IServiceCollection AddElevenLabsTtsServices(IServiceCollection services)
    {
        services.PostConfigure<ElevenLabsOptions>(options =>
        {
            if (Uri.TryCreate(Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable), UriKind.Absolute, out var baseUrl))
            {
                options.BaseUrl = baseUrl;
            }
        });

        services
            .AddHttpClient(HttpClientName, (serviceProvider, httpClient) =>
            {
                var options = serviceProvider
                    .GetRequiredService<IOptionsMonitor<ElevenLabsOptions>>()
                    .CurrentValue;

                httpClient.BaseAddress = ElevenLabsOptionsValidator.GetValidatedBaseUrl(options);
                httpClient.Timeout = ElevenLabsOptionsValidator.GetValidatedTimeout(options);
            })
            .AddTypedClient<IElevenLabsClient>((httpClient, serviceProvider) =>
                new ElevenLabsClient(
                    httpClient,
                    serviceProvider.GetRequiredService<IOptionsMonitor<ElevenLabsOptions>>(),
                    serviceProvider.GetRequiredService<IAudioOutputFormatResolver>(),
                    serviceProvider.GetService<ILogger<ElevenLabsClient>>()));

        services.AddTransient<IVoiceCatalogService, VoiceCatalogService>();
        services.AddSingleton<IElevenLabsTtsDatabase, ElevenLabsTtsJsonDatabase>();
        services.AddSingleton<IAudioOutputFormatResolver, AudioOutputFormatResolver>();
        return services;
    }
}
