/*
 * Stand-in for the backend's file storage (/storage/v1/object): upload by a signed-in user, public
 * read from the public buckets (BackendState.PublicBuckets), and authenticated read, which a private
 * bucket allows only through its rule in BackendState.StoragePolicies (none = closed).
 */
using Newtonsoft.Json.Linq;

namespace ALDADOR.Stubs.Backend;

public static class StorageApi
{
    public static void Map(WebApplication app, BackendState state)
    {
        app.MapPost("/storage/v1/object/{bucket}/{**path}", async (HttpRequest req, string bucket, string path) =>
        {
            var (user, error) = state.Authenticate(req);
            if (error != null) return error;
            // Any signed-in user may upload to any bucket here. The storage service also checks
            // its access policies on insert.
            if (user == null) return StorageError(403, "Unauthorized", "new row violates row-level security policy");
            using var buffer = new MemoryStream();
            await req.Body.CopyToAsync(buffer);
            lock (state.Sync)
            {
                var objects = state.Bucket(bucket);
                // An existing path always answers 409 here. The storage service can overwrite it
                // when the upload asks for upsert.
                if (objects.ContainsKey(path)) return StorageError(409, "Duplicate", "The resource already exists");
                objects[path] = new StoredObject(buffer.ToArray(), req.ContentType ?? "application/octet-stream");
                return Reply.Json(new JObject { ["Key"] = $"{bucket}/{path}", ["Id"] = Guid.NewGuid().ToString() });
            }
        });

        app.MapGet("/storage/v1/object/public/{bucket}/{**path}", (string bucket, string path) =>
        {
            lock (state.Sync)
                return state.PublicBuckets.Contains(bucket) ? Serve(state, bucket, path) : StorageError(404, "Bucket not found", "Bucket not found");
        });

        app.MapGet("/storage/v1/object/authenticated/{bucket}/{**path}", (HttpRequest req, string bucket, string path) =>
        {
            var (user, error) = state.Authenticate(req);
            if (error != null) return error;
            if (user == null) return StorageError(401, "Unauthorized", "Invalid JWT");
            lock (state.Sync)
            {
                bool allowed = state.PublicBuckets.Contains(bucket)
                    || (state.StoragePolicies.TryGetValue(bucket, out var rule) && rule(path, user));
                return allowed ? Serve(state, bucket, path) : StorageError(404, "not_found", "Object not found");
            }
        });
    }

    private static IResult Serve(BackendState state, string bucket, string path) =>
        state.Storage.TryGetValue(bucket, out var objects) && objects.TryGetValue(path, out var obj)
            ? Results.Bytes(obj.Data, obj.ContentType)
            : StorageError(404, "not_found", "Object not found");

    private static IResult StorageError(int status, string error, string message) =>
        Reply.Json(new JObject { ["statusCode"] = status.ToString(), ["error"] = error, ["message"] = message }, status);
}
