/*
 * Provides extension helpers for four jobs: a linear search over read-only lists, logging
 * shortcuts that forward to LogWriter.Write, dictionary and configuration lookups, and an HTTP GET
 * that deserializes a JSON body. Every logging shortcut stamps its entry through the shared Now
 * property and the current managed thread id. Now caches the platform's operating-system object
 * once the Platform is initialized and otherwise uses the system clock. The web helper reports
 * each failure stage through the code and message of the returned Result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.Web.Http;
using Newtonsoft.Json;

namespace Welnolin
{
	/// <summary>
	/// Provides static (Shared in Visual Basic) methods for extending types.
	/// </summary>
	public static class ExtensionMethods2
	{
		[TODO("dtcorlib; done")]
		public static Boolean Contains<T>(this IReadOnlyList<T> @this, T item)
			where T : IComparable
		{
			// Matches are decided by CompareTo returning 0, not by Equals; an empty list skips the
			// loop and returns false.
			Int32 count = @this.Count;
			if (count > 0)
			{
				for (Int32 i = 0; i < count; i++)
				{
					if (@this[i].CompareTo(item) == 0) { return true; }
				}
			}
			return false;
		}

		#region Logging

		/// <summary>
		/// Stays null until Platform is initialized and reports an operating system, so Now retries
		/// the lookup on each call until then.
		/// </summary>
		private static Runtime.Platform.OperatingSystem ms_OS;

		private static Int32 CurrentManagedThreadId { get { return Environment.CurrentManagedThreadId; } }

		private static DateTimeOffset Now
		{
			get
			{
				if (ms_OS == null)
				{
					// Double-checked: the second null test stops two threads that both saw null
					// from resolving the platform twice.
					lock (typeof(ExtensionMethods2))
					{
						if (ms_OS == null)
						{
							// The assignment inside the condition caches the operating system only
							// if it is non-null; otherwise the field stays null and control falls
							// through to the system clock.
							if (Platform.HasBeenInitialized && (ms_OS = Platform.Current.OperatingSystem) != null) { return ms_OS.DateTimeOffsetNow; }
						}
						else { return ms_OS.DateTimeOffsetNow; }
					}
				}
				else { return ms_OS.DateTimeOffsetNow; }

				return DateTimeOffset.Now;
			}
		}

		/// <summary>
		/// Calls are dropped at compile time unless DEBUG is defined, so their arguments are not
		/// evaluated in other builds.
		/// </summary>
		[ConditionalAttribute("DEBUG")]
		public static void Dump(this LogWriter @this, params Object[] args)
		{
			if (!@this.IsVerboseEnabled) { return; }

			String message;

			// A lone string argument is logged as is; anything else is formatted with an index per
			// argument.
			if (args.Length == 0)
			{
				message = "Dump(): args.Length == 0";
			}
			else if (args.Length == 1 && args[0] is String)
			{
				message = (String) args[0];
			}
			else
			{
				using (var item = Welnolin.Collections.Specialized.GlobalGenericPool<StringBuilder>.GetInstance())
				{
					StringBuilder sb = item.Value;
					// For example Dump(log, 5, null) builds " [0]: 5 [1]: null".
					for (Int32 i = 0, l = args.Length; i < l; i++)
					{
						sb.Append(" [")
							.Append(i)
							.Append("]: ");

						DumpObject(sb, args[i]);
					}
					message = sb.ToString();
					// Leaves the pooled builder empty before it is disposed.
					sb.Length = 0;
				}
			}

			// Verbose repeats the enabled check, which stays true here because it was checked at
			// entry.
			Verbose(@this, message);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[Localizable(false)]
		public static void Critical(this LogWriter @this, String message, Exception exception = null)
		{
			// Unlike Debug and Verbose, Critical, Error, Info and Warn write without checking an
			// enabled flag.
			@this.Write(Now, Log.LogLevel.Critical, message, CurrentManagedThreadId, exception);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[Localizable(false)]
		public static void Debug(this LogWriter @this, String message, Exception exception = null)
		{
			if (@this.IsDebugEnabled) { @this.Write(Now, Log.LogLevel.Debug, message, CurrentManagedThreadId, exception); }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[Localizable(false)]
		public static void Error(this LogWriter @this, String message, Exception exception = null)
		{
			@this.Write(Now, Log.LogLevel.Error, message, CurrentManagedThreadId, exception);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[Localizable(false)]
		public static void Info(this LogWriter @this, String message, Exception exception = null)
		{
			@this.Write(Now, Log.LogLevel.Informational, message, CurrentManagedThreadId, exception);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Boolean Is(this Log.LogLevel @this, Log.LogLevel that)
		{
			// True when this level's numeric value is at or below that one's, so levels with
			// smaller values count as including larger ones.
			return (Byte) @this <= (Byte) that;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Boolean IsDebugEnabled(this Log.LogLevel @this)
		{
			return (Byte) @this <= (Byte) Log.LogLevel.Debug;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Boolean IsVerboseEnabled(this Log.LogLevel @this)
		{
			// Only the exact Verbose level qualifies; no other level enables verbose output.
			return @this == Log.LogLevel.Verbose;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[Localizable(false)]
		public static void Warn(this LogWriter @this, String message, Exception exception = null)
		{
			@this.Write(Now, Log.LogLevel.Warning, message, CurrentManagedThreadId, exception);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[Localizable(false)]
		public static void Verbose(this LogWriter @this, String message, Exception exception = null)
		{
			if (@this.IsVerboseEnabled) { @this.Write(Now, Log.LogLevel.Verbose, message, CurrentManagedThreadId, exception); }
		}

		#region Helpers

		private static void DumpObject(StringBuilder sb, Object obj)
		{
			if (obj == null)
			{
				sb.Append("null");
			}
			else
			{
				sb.Append(obj);
			}
		}

		#endregion

		#endregion
		#region IO

		public static Boolean Extract<TKey, TValue>(this IDictionary<TKey, TValue> @this, TKey key, ref TValue value)
		{
			// Passing a null transform makes the overload below cast the stored value directly.
			return Extract(@this, key, ref value, null);
		}

		public static Boolean Extract<TKey, TValue, TResult>(this IDictionary<TKey, TValue> @this, TKey key, ref TResult value, Func<TValue, TResult> transform = null)
		{
			if (@this.TryGetValue(key, out TValue item))
			{
				if (transform == null)
				{
					// The cast through Object throws InvalidCastException when TResult is not
					// compatible with the stored value's type.
					value = (TResult) (Object) item;
				}
				else
				{
					value = transform(item);
				}

				// The key is removed once read, so a second Extract for the same key returns false
				// and leaves value unchanged.
				@this.Remove(key);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Returns defaultValue when the section has no entry for key.
		/// </summary>
		public static T GetValue<T>(this IO.ConfigurationStorageSection @this, String key, T defaultValue = default(T))
		{
			return @this.TryGetValue(key, out T value)
				? value
				: defaultValue;
		}

		#endregion
		#region Networking

		public static async Task<Result<T>> GetWebResource<T>(this Networking @this, Uri requestUri, Object reserved = null
			, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			// Any other scheme, such as file or ftp, returns NotImplemented without creating a
			// client.
			if (requestUri.Scheme == "http" || requestUri.Scheme == "https")
			{
				using (var client = @this.CreateHttpClient())
				{
					client.CacheEnabled = false;
					using (var request = client.CreateRequest("GET", requestUri.ToString()))
					{
						request.Accept = "application/json";

						Result<HttpResponse> result = await request.SendAsync(cancellationToken);

						// Disposes the response on every path below, including early returns.
						using (result.Value)
						{
							if (result.Code == ErrorCode.Success)
							{
								if (result.Value.IsSuccess())
								{
									// A success response whose ContentLength is zero or less is
									// reported as having no body, even if content follows.
									if (result.Value.ContentLength > 0)
									{
										using (Stream rs = await result.Value.GetBodyStreamAsync())
										{
											using (var sr = new StreamReader(rs))
											{
												using (var jsonReader = new JsonTextReader(sr))
												{
													T obj = JsonSerializer.Create().Deserialize<T>(jsonReader);
													// A JSON null literal deserializes to null and is
													// reported as UnexpectedValue.
													if (obj == null) { return new Result<T>(ErrorCode.UnexpectedValue, "Failed to deserialize response"); }

													return new Result<T>(obj);
												}
											}
										}
									}
									else
									{
										return new Result<T>(ErrorCode.ContentLengthNotSpecified, "No body was returned from a success response");
									}
								}
								else
								{
									// A non-success HTTP status is mapped to an ErrorCode and
									// carries the server's status text.
									return new Result<T>(Utility2.ConvertHttpCode(result.Value.StatusCode), result.Value.StatusText);
								}
							}
							else
							{
								return new Result<T>(result.Code, result.Message);
							}
						}
					}
				}
			}
			else
			{
				return new Result<T>(ErrorCode.NotImplemented, "URI scheme not implemented: " + requestUri.Scheme);
			}
		}

		#endregion
	}
}
