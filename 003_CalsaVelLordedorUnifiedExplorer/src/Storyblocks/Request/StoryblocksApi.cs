/*
 * Client of the Storyblocks web API. ExecuteRequest hands back a ResponseHandler; Evaluate sends
 * the GET request, signed with the account's keys, and raises OnSuccess with the parsed response
 * or OnError with the error the API (or the connection) reported. Evaluate never throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CalsaVel.Lordedor.Storyblocks.Request;
using CalsaVel.Lordedor.Storyblocks.Request.Licensing;

namespace CalsaVel.Lordedor.Storyblocks
{
    public class StoryblocksApi
    {
        /// <summary>
        /// Responses use snake_case names: TotalResults reads "total_results".
        /// </summary>
        internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };

        /// <summary>
        /// A signed URL stays valid this many seconds.
        /// </summary>
        private const int ExpiresAfterSeconds = 100;

        private static readonly HttpClient S_HttpClient = new HttpClient();

        private readonly string _baseUrl;
        private readonly AccountKeys _keys;

        public StoryblocksApi(string baseUrl, AccountKeys keys)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _keys = keys;
        }

        public ResponseHandler<TResponse> ExecuteRequest<TResponse>(IRequest<TResponse> request)
        {
            return new ResponseHandler<TResponse>(() => S_HttpClient.GetAsync(BuildUrl(request)));
        }

        /// <summary>
        /// The HMAC is SHA-256 over the resource path, keyed with the private key followed by the
        /// expiry time in Unix seconds, written as lower-case hex.
        /// </summary>
        public static string Sign(string privateKey, long expires, string resource)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(privateKey + expires)))
            {
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource))).ToLowerInvariant();
            }
        }

        private string BuildUrl<TResponse>(IRequest<TResponse> request)
        {
            var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ExpiresAfterSeconds;
            var parameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("APIKEY", _keys.PublicKey),
                new KeyValuePair<string, string>("EXPIRES", expires.ToString()),
                new KeyValuePair<string, string>("HMAC", Sign(_keys.PrivateKey ?? "", expires, request.Resource)),
                new KeyValuePair<string, string>("user_id", _keys.UserId),
                new KeyValuePair<string, string>("project_id", _keys.ProjectId),
            };
            parameters.AddRange(request.GetParameters());

            var query = string.Join("&", parameters
                .Where(p => p.Value != null)
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            return _baseUrl + request.Resource + "?" + query;
        }
    }

    public class ResponseHandler<TResponse>
    {
        private readonly Func<Task<HttpResponseMessage>> _send;

        internal ResponseHandler(Func<Task<HttpResponseMessage>> send)
        {
            _send = send;
        }

        public event Action<TResponse> OnSuccess;
        public event Action<ErrorResponse> OnError;

        public async Task Evaluate()
        {
            ErrorResponse error;
            try
            {
                using (var response = await _send())
                {
                    var body = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        OnSuccess?.Invoke(JsonSerializer.Deserialize<TResponse>(body, StoryblocksApi.JsonOptions));
                        return;
                    }

                    error = ParseError(body) ?? new ErrorResponse();
                    error.StatusCode = (int)response.StatusCode;
                    error.Message ??= response.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                error = new ErrorResponse { Message = ex.Message };
            }
            OnError?.Invoke(error);
        }

        private static ErrorResponse ParseError(string body)
        {
            try
            {
                return JsonSerializer.Deserialize<ErrorResponse>(body, StoryblocksApi.JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
