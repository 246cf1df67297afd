/*
 * At startup, MapAppServices indexes the application assembly's concrete service classes by name.
 * On each request, the body is read into a case-insensitive map of names to values. FindMethod
 * then picks the overload that fits those names, and the arguments are deserialized and validated.
 * The method runs in a fresh scope and transactional unit of work, and failures pass through
 * ToError into the single error shape that Error writes.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalrinix.SparePartManagement.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Uow;

namespace Jalrinix.SparePartManagement;

/// <summary>
/// Serves every app service as ABP's automatic API does: POST /api/app/{service}/{method}, with a JSON
/// object of the parameters by name; each call runs in its own scope and unit of work.
/// </summary>
public static class AppServiceEndpoints
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Enums travel as their names,
    /// public fields are included, and reference cycles are written as null instead of failing.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        IncludeFields = true,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        Converters = { new JsonStringEnumConverter() }
    };

    public static void MapAppServices(this WebApplication app)
    {
        // Keys drop the suffix, so a class named StockAppService would be reached at
        // /api/app/stock/... Two classes with the same name, ignoring case, make ToDictionary
        // throw while routes are mapped.
        var services = typeof(SparePartManagementApplicationModule).Assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(IApplicationService).IsAssignableFrom(t) && t.Name.EndsWith("AppService"))
            .ToDictionary(t => t.Name[..^"AppService".Length], StringComparer.OrdinalIgnoreCase);

        app.MapPost("/api/app/{service}/{method}", async (HttpContext http, string service, string method) =>
        {
            if (!services.TryGetValue(service, out var type))
            {
                return Error(StatusCodes.Status404NotFound, null, $"No app service '{service}'.");
            }

            var body = await ReadBodyAsync(http.Request);
            if (body == null)
            {
                return Error(StatusCodes.Status400BadRequest, "Validation", "The body must be a JSON object.");
            }

            var target = FindMethod(type, method, body);
            if (target == null)
            {
                return Error(StatusCodes.Status404NotFound, null, $"No method '{method}' of '{service}' takes these parameters.");
            }

            try
            {
                // A parameter missing from the body gets its default value, or null. FindMethod
                // has already made sure that non-optional value-type parameters are present. A
                // value that does not fit its type throws JsonException, which becomes a 400.
                var arguments = target.GetParameters().Select(p => body.TryGetValue(p.Name!, out var value)
                    ? value.Deserialize(p.ParameterType, JsonOptions)
                    : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                var errors = new List<ValidationResult>();
                // Only non-null class instances other than strings are checked, against their data
                // annotations with all properties included. Nested objects are not descended into.
                foreach (var argument in arguments.Where(a => a != null && a is not string && !a.GetType().IsValueType))
                {
                    Validator.TryValidateObject(argument!, new ValidationContext(argument!), errors, true);
                }

                if (errors.Count > 0)
                {
                    return Error(StatusCodes.Status400BadRequest, "Validation", string.Join(" ", errors.Select(e => e.ErrorMessage)));
                }

                // Validation has already run, so a rejected request never opens a scope or
                // transaction. The service comes from this new scope and lives only for this call.
                using var scope = http.RequestServices.CreateScope();
                using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(isTransactional: true);
                var result = await InvokeAsync(target, scope.ServiceProvider.GetRequiredService(type), arguments);
                // Reached only on success. After an exception, the unit of work is disposed
                // without completing, so its changes are not committed.
                await uow.CompleteAsync();
                // Stream results become file downloads, and null results, including those of void
                // methods, give 204. Anything else is written as JSON.
                return result is IRemoteStreamContent content
                    ? Results.File(content.GetStream(), content.ContentType ?? "application/octet-stream", content.FileName)
                    : result == null ? Results.NoContent() : Results.Json(result, JsonOptions);
            }
            catch (Exception exception)
            {
                // Reflection wraps synchronous throws in TargetInvocationException, so the inner
                // exception is unwrapped to keep its status mapping. Exceptions from an awaited
                // task already arrive unwrapped.
                return ToError(exception is TargetInvocationException { InnerException: not null } wrapped ? wrapped.InnerException : exception, http.RequestServices);
            }
        });
    }

    private static async Task<Dictionary<string, JsonElement>?> ReadBodyAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text))
        {
            // An empty body counts as no parameters. Methods whose parameters are all optional or
            // nullable can then be called without a body.
            return new Dictionary<string, JsonElement>();
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            // Each value is cloned because the document is disposed when this block ends. Without
            // Clone, the stored elements could no longer be read.
            return document.RootElement.ValueKind != JsonValueKind.Object
                ? null
                : document.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The public method named <paramref name="name"/> (with or without Async) whose parameters take every
    /// key of the body and leave no required parameter unset; the one that takes most keys wins.
    /// </summary>
    private static MethodInfo? FindMethod(Type type, string name, Dictionary<string, JsonElement> body)
    {
        // Object members, property accessors, members of the two base service classes and methods
        // marked as disabled remote services are all excluded. Example: a body of {input} against
        // GetListAsync(input) and GetListAsync(input, flag = false) matches one key in each, so
        // the shorter overload wins.
        return type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.DeclaringType != typeof(object) && !m.IsSpecialName && m.DeclaringType != typeof(ApplicationService) && m.DeclaringType != typeof(SparePartManagementAppService)
                        && (m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || m.Name.Equals(name + "Async", StringComparison.OrdinalIgnoreCase))
                        && m.GetCustomAttribute<RemoteServiceAttribute>()?.IsEnabled != false)
            .Where(m => body.Keys.All(k => m.GetParameters().Any(p => string.Equals(p.Name, k, StringComparison.OrdinalIgnoreCase)))
                        && m.GetParameters().All(p => p.IsOptional || body.ContainsKey(p.Name!) || !p.ParameterType.IsValueType))
            .OrderByDescending(m => m.GetParameters().Count(p => body.ContainsKey(p.Name!)))
            .ThenBy(m => m.GetParameters().Length)
            .FirstOrDefault();
    }

    private static async Task<object?> InvokeAsync(MethodInfo method, object service, object?[] arguments)
    {
        var returned = method.Invoke(service, arguments);
        if (returned is not Task task)
        {
            return returned;
        }

        await task;
        // Result is read by reflection because the task's generic type is not known here. A plain
        // Task can carry the runtime's internal VoidTaskResult type, which is treated as no
        // result.
        var resultProperty = task.GetType().GetProperty("Result");
        return resultProperty == null || resultProperty.PropertyType.Name == "VoidTaskResult" ? null : resultProperty.GetValue(task);
    }

    private static IResult ToError(Exception exception, IServiceProvider provider)
    {
        var message = exception.Message;
        if (exception is BusinessException { Code: not null } business and not UserFriendlyException)
        {
            // As ABP does, the code is the key of the text, with {Name} filled from the exception's data.
            message = provider.GetRequiredService<IStringLocalizerFactory>().Create(typeof(SparePartManagementResource))[business.Code].Value;
            foreach (System.Collections.DictionaryEntry entry in business.Data)
            {
                message = message.Replace("{" + entry.Key + "}", entry.Value?.ToString());
            }
        }


        // Arms are tested in order. A UserFriendlyException is also a business exception, so it
        // gets 403 here rather than 500.
        var status = exception switch
        {
            AbpAuthorizationException => StatusCodes.Status403Forbidden,
            EntityNotFoundException => StatusCodes.Status404NotFound,
            IBusinessException => StatusCodes.Status403Forbidden,
            JsonException or ArgumentException => StatusCodes.Status400BadRequest,
            _ => StatusCodes.Status500InternalServerError
        };
        // The code comes from the exception when it has one. Otherwise, 400 responses are labelled
        // Validation and all others carry a null code.
        return Error(status, (exception as IHasErrorCode)?.Code ?? (status == StatusCodes.Status400BadRequest ? "Validation" : null), message);
    }

    private static IResult Error(int status, string? code, string message)
    {
        return Results.Json(new { error = new { code, message } }, JsonOptions, statusCode: status);
    }
}
