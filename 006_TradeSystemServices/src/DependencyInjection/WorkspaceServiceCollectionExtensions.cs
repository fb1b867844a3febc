/*
 * Registers JsonWorkspaceLayoutService as the one shared IWorkspaceLayoutService for the
 * container's lifetime, and returns the same collection so registrations can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using TradeSystem.Abstractions.Workspace;
using TradeSystem.Services.Workspace;

namespace TradeSystem.Services.DependencyInjection;

/// <summary>工作区布局相关服务注册。</summary>
public static class WorkspaceServiceCollectionExtensions
{
    public static IServiceCollection AddWorkspaceServices(this IServiceCollection services)
    {
        services.AddSingleton<IWorkspaceLayoutService, JsonWorkspaceLayoutService>();
        return services;
    }
}
