/*
 * Keeps AI-generated portrait textures for pawns. It turns a pawn's appearance, mood, traits and
 * skills into a text prompt, sends that to one of several image services, and stores the result as
 * a resized JPEG, keeping older files as numbered versions. Requests are queued on the main thread
 * and run one at a time by a single background worker. Their results come back through a locked
 * action queue that ProcessMainThreadActions drains, and that is where saving, texture work,
 * messages and in-progress counts are updated. All per-pawn state (texture cache, in-progress
 * counter, error map, prompt maps and file names) shares the key from GetPawnKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RimWorld;
using UnityEngine;
using Verse;

namespace ArtAIColonistAvatars
{
	/// <summary>
	/// The attribute makes the game run the static constructor at startup, which schedules the
	/// first ResetCache.
	/// </summary>
	[StaticConstructorOnStartup]
	public static class AvatarStorage
	{
		/// <summary>
		/// Holds everything a background job needs, captured on the main thread at queue time so
		/// the worker never reads live game or settings state; Pawn is only touched inside
		/// main-thread callbacks.
		/// </summary>
		private sealed class AvatarGenerationJob
		{
			public Pawn Pawn;
			/// <summary>
			/// Pawn key, used to update InProgress and LastError when the job ends.
			/// </summary>
			public string Key;
			/// <summary>
			/// Full prompt from BuildPrompt, which already contains the custom text.
			/// </summary>
			public string Prompt;
			/// <summary>
			/// Raw custom text, passed separately so the compact-prompt providers can place it near
			/// the front.
			/// </summary>
			public string CustomPrompt;
			/// <summary>
			/// Copy from CreateSettingsSnapshot, so changing settings after queuing does not alter
			/// this job.
			/// </summary>
			public ArtAISettings Settings;
			/// <summary>
			/// Optional callback run on the main thread after the job ends, whether it succeeded or
			/// failed; batch requests use it to count progress.
			/// </summary>
			public Action OnFinished;
		}

		/// <summary>
		/// Decoded active avatars by pawn key; these textures are owned here and destroyed when
		/// replaced, restored over or reset.
		/// </summary>
		private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();
		/// <summary>
		/// Number of queued or running jobs per pawn key, read and written only on the main thread
		/// because job completions arrive through the main-thread queue; a count above zero is what
		/// IsGenerating reports.
		/// </summary>
		private static readonly Dictionary<string, int> InProgress = new Dictionary<string, int>();
		/// <summary>
		/// Last failure text per pawn key; a new request sets it to an empty string, so a fresh
		/// request hides the previous error.
		/// </summary>
		private static readonly Dictionary<string, string> LastError = new Dictionary<string, string>();
		/// <summary>
		/// Not readonly because Scribe_Collections assigns through ref during ExposeData.
		/// </summary>
		private static Dictionary<string, string> CustomPromptByPawn = new Dictionary<string, string>();
		/// <summary>
		/// Full prompt most recently built for each pawn, saved with the game.
		/// </summary>
		private static Dictionary<string, string> LastUsedPromptByPawn = new Dictionary<string, string>();

		/// <summary>
		/// Actions posted by the background worker and run later by ProcessMainThreadActions; only
		/// accessed under MainThreadLock.
		/// </summary>
		private static readonly Queue<Action> MainThreadActions = new Queue<Action>();
		private static readonly object MainThreadLock = new object();
		/// <summary>
		/// Pending jobs, consumed in order by the worker; guarded together with
		/// generationWorkerRunning by GenerationQueueLock.
		/// </summary>
		private static readonly Queue<AvatarGenerationJob> GenerationQueue = new Queue<AvatarGenerationJob>();
		private static readonly object GenerationQueueLock = new object();
		/// <summary>
		/// True while a worker task owns the queue; set and cleared only under GenerationQueueLock,
		/// so a new worker is started only when this is false.
		/// </summary>
		private static bool generationWorkerRunning = false;

		/// <summary>
		/// One client shared by every request; a request running past 90 seconds is cancelled and
		/// surfaces as TaskCanceledException, which ProcessGenerationJob reports as a timeout.
		/// </summary>
		private static readonly HttpClient HttpClient = new HttpClient(new ApiBaseHandler())
		{
			Timeout = TimeSpan.FromSeconds(90)
		};

		/// <summary>
		/// When the ARTAI_API_BASE environment variable is set, sends each request to that base
		/// with the service's host as the first path segment, e.g. {base}/api.openai.com/v1/models.
		/// </summary>
		private sealed class ApiBaseHandler : HttpClientHandler
		{
			protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
			{
				string apiBase = Environment.GetEnvironmentVariable("ARTAI_API_BASE");
				if (!string.IsNullOrWhiteSpace(apiBase))
				{
					request.RequestUri = new Uri(apiBase.TrimEnd('/') + "/" + request.RequestUri.Host + request.RequestUri.PathAndQuery);
				}
				return base.SendAsync(request, cancellationToken);
			}
		}

		/// <summary>
		/// Display name and prompt block for each art style; a style missing here falls back to the
		/// SemiRealistic entry in both lookups below.
		/// </summary>
		private static readonly Dictionary<ArtStyle, (string Name, string Prompt)> StylePresets =
			new Dictionary<ArtStyle, (string Name, string Prompt)>
			{
				{ ArtStyle.SemiRealistic, ("Semi-realistic", "Style: stylized semi-realistic game portrait. Prioritize exact likeness over creativity.") },
				{ ArtStyle.Anime,         ("Anime",          "Style: anime/manga art style, cel-shaded, big expressive eyes, clean lineart, vibrant colors.") },
				{ ArtStyle.PixelArt,      ("Pixel Art",      "Style: pixel art portrait, retro game aesthetic, limited color palette, crisp visible pixels.") },
				{ ArtStyle.OilPainting,   ("Oil Painting",   "Style: classical oil painting portrait, rich textures, visible brushstrokes, warm tones.") },
				{ ArtStyle.Watercolor,    ("Watercolor",     "Style: soft watercolor painting, gentle color bleeding, paper texture, delicate washes.") },
				{ ArtStyle.ComicBook,     ("Comic Book",     "Style: bold comic book art, strong black outlines, dynamic shading, vibrant flat colors.") },
				{ ArtStyle.DarkFantasy,   ("Dark Fantasy",   "Style: dark fantasy art, moody dramatic lighting, gritty details, deep shadows, medieval tone.") }
			};

		/// <summary>
		/// Reference colors on a 0-255 scale, matched by nearest squared RGB distance in
		/// FindClosestColorName; when two entries are equally close the earlier one wins, so order
		/// matters.
		/// </summary>
		private static readonly (string Name, int R, int G, int B)[] SkinPalette = new[]
		{
			("very pale", 255, 245, 238),
			("pale", 245, 230, 215),
			("fair", 240, 214, 195),
			("light", 230, 200, 175),
			("light warm", 235, 195, 160),
			("medium light", 215, 180, 145),
			("medium", 200, 165, 130),
			("warm medium", 190, 155, 115),
			("olive", 185, 160, 115),
			("tan", 180, 140, 100),
			("warm tan", 170, 130, 85),
			("medium dark", 145, 105, 70),
			("brown", 130, 90, 55),
			("dark brown", 100, 65, 40),
			("dark", 80, 50, 30),
			("very dark", 55, 35, 18),
			("deep dark", 40, 25, 12)
		};

		/// <summary>
		/// Hair reference colors, including dyed shades, matched the same way as the skin palette.
		/// </summary>
		private static readonly (string Name, int R, int G, int B)[] HairPalette = new[]
		{
			("white", 240, 240, 235),
			("platinum blonde", 230, 225, 210),
			("light blonde", 235, 215, 170),
			("blonde", 230, 200, 140),
			("golden blonde", 218, 185, 115),
			("honey blonde", 210, 180, 110),
			("strawberry blonde", 210, 165, 115),
			("dirty blonde", 190, 170, 130),
			("light brown", 170, 130, 90),
			("caramel", 165, 120, 75),
			("medium brown", 130, 95, 55),
			("chestnut", 120, 70, 40),
			("dark brown", 80, 55, 30),
			("auburn", 165, 75, 40),
			("copper", 184, 115, 51),
			("ginger", 200, 105, 45),
			("bright red", 190, 50, 35),
			("dark red", 140, 35, 25),
			("gray", 160, 160, 160),
			("silver", 192, 192, 200),
			("jet black", 20, 18, 16),
			("black", 40, 35, 30),
			("blue dyed", 60, 100, 200),
			("pink dyed", 220, 100, 150),
			("green dyed", 70, 180, 80),
			("purple dyed", 130, 60, 170)
		};

		/// <summary>
		/// Eye reference colors, matched the same way.
		/// </summary>
		private static readonly (string Name, int R, int G, int B)[] EyePalette = new[]
		{
			("light blue", 140, 190, 230),
			("blue", 70, 130, 200),
			("steel blue", 70, 100, 160),
			("dark blue", 40, 60, 120),
			("light green", 140, 200, 130),
			("green", 80, 160, 80),
			("dark green", 40, 85, 45),
			("hazel", 150, 130, 70),
			("amber", 180, 140, 50),
			("light brown", 150, 110, 65),
			("brown", 100, 70, 40),
			("dark brown", 55, 35, 18),
			("gray", 140, 140, 145),
			("violet", 130, 70, 160),
			("red", 170, 40, 30)
		};

		/// <summary>
		/// LongEventHandler defers the reset until the game's current long event has finished.
		/// </summary>
		static AvatarStorage()
		{
			LongEventHandler.ExecuteWhenFinished(ResetCache);
		}

		/// <summary>
		/// Destroys every cached texture and clears the cache, in-progress counts, errors and job
		/// queue; each dropped job's callback is called. Actions already posted to
		/// MainThreadActions stay, so results of requests already sent can still be saved and
		/// reported afterwards; FinishGenerationJob tolerates the missing counts.
		/// </summary>
		public static void ResetCache()
		{
			foreach (Texture2D texture in TextureCache.Values)
			{
				UnityEngine.Object.Destroy(texture);
			}

			TextureCache.Clear();
			InProgress.Clear();
			LastError.Clear();
			List<AvatarGenerationJob> dropped;
			lock (GenerationQueueLock)
			{
				dropped = GenerationQueue.ToList();
				// A running worker keeps the flag and clears it itself once the queue is empty.
				GenerationQueue.Clear();
			}

			// Dropped jobs still report as finished, so a batch's progress reaches its total. The
			// callbacks run outside the lock the worker needs.
			foreach (AvatarGenerationJob job in dropped)
			{
				job.OnFinished?.Invoke();
			}
		}

		/// <summary>
		/// Unknown styles return the same name as the SemiRealistic preset.
		/// </summary>
		public static string GetStyleName(ArtStyle style)
		{
			if (StylePresets.TryGetValue(style, out (string Name, string Prompt) p))
			{
				return p.Name;
			}

			return "Semi-realistic";
		}

		public static string GetStylePromptBlock(ArtStyle style)
		{
			if (StylePresets.TryGetValue(style, out (string Name, string Prompt) p))
			{
				return p.Prompt;
			}

			return StylePresets[ArtStyle.SemiRealistic].Prompt;
		}

		/// <summary>
		/// Maps the mood level (0 to 1) to an expression phrase by descending thresholds. A pawn
		/// with no mood need counts as 0.5, which gives "slightly tense". Example: 0.8 passes the
		/// 0.75 check and yields "content, gentle smile".
		/// </summary>
		public static string DescribeMood(Pawn pawn)
		{
			float level = pawn?.needs?.mood?.CurLevel ?? 0.5f;
			if (level >= 0.9f) return "very happy, beaming smile";
			if (level >= 0.75f) return "content, gentle smile";
			if (level >= 0.55f) return "calm, neutral expression";
			if (level >= 0.35f) return "slightly tense, uneasy look";
			if (level >= 0.15f) return "sad, frowning";
			return "devastated, deeply distressed";
		}

		/// <summary>
		/// Counts the archived "_v" files plus one if the active avatar exists. This equals the
		/// length of the list GetSortedVersionFiles builds, so valid indices run from 0 to the
		/// result minus one. Example: key_v0.jpg, key_v1.jpg and key.jpg give 3.
		/// </summary>
		public static int GetVersionCount(Pawn pawn)
		{
			string key = GetPawnKey(pawn);
			string directory = GetStorageDirectory();
			if (!Directory.Exists(directory))
			{
				return 0;
			}
			string[] files = Directory.GetFiles(directory, key + "_v*.jpg");
			return Convert.ToInt32(File.Exists(GetAvatarPath(key))) + files.Length;
		}

		/// <summary>
		/// The index follows GetSortedVersionFiles, where the last index is the active file. The
		/// returned texture is not cached, so the caller must destroy it. Null comes back for a
		/// missing folder, an out-of-range index or bytes that fail to decode.
		/// </summary>
		public static Texture2D GetAvatarAtVersion(Pawn pawn, int version)
		{
			string key = GetPawnKey(pawn);
			string directory = GetStorageDirectory();
			if (!Directory.Exists(directory))
			{
				return null;
			}
			List<string> files = GetSortedVersionFiles(key, directory);
			if (version < 0 || version >= files.Count)
			{
				return null;
			}
			try
			{
				byte[] data = File.ReadAllBytes(files[version]);
				Texture2D texture = new Texture2D(2, 2, TextureFormat.RGB24, false);
				if (ImageConversion.LoadImage(texture, data))
				{
					return texture;
				}
				// Frees the placeholder texture when decoding fails, since Unity textures hold
				// native memory until destroyed.
				UnityEngine.Object.Destroy(texture);
			}
			catch (Exception ex)
			{
				Log.Warning($"[ArtAIColonistAvatars] Failed loading version {version}: {ex}");
			}
			return null;
		}

		/// <summary>
		/// Makes an older file the active avatar. The current active file is first archived under
		/// the next free "_v" number, then the chosen file is copied over it, and the cached
		/// texture is dropped so GetAvatar reloads from disk. Example: with key_v0, key_v1 and
		/// key.jpg, restoring index 0 copies key.jpg to key_v2, then key_v0 over key.jpg; key_v0
		/// stays, so the count becomes 4.
		/// </summary>
		public static void RestoreVersion(Pawn pawn, int version)
		{
			string key = GetPawnKey(pawn);
			string directory = GetStorageDirectory();
			if (!Directory.Exists(directory))
			{
				return;
			}
			List<string> files = GetSortedVersionFiles(key, directory);
			if (version < 0 || version >= files.Count)
			{
				return;
			}
			string source = files[version];
			string active = GetAvatarPath(key);
			// Choosing the last index means the active file itself, which needs no copy.
			if (source == active)
			{
				return;
			}
			try
			{
				if (File.Exists(active))
				{
					// Probes upward from 0 for the first unused number, so a gap left by a deleted
					// file is filled first.
					int nextIndex = 0;
					while (File.Exists(Path.Combine(directory, $"{key}_v{nextIndex}.jpg")))
					{
						nextIndex++;
					}
					File.Copy(active, Path.Combine(directory, $"{key}_v{nextIndex}.jpg"));
				}
				// Overwrite is allowed because the active path normally exists here after being
				// archived above.
				File.Copy(source, active, true);
				if (TextureCache.TryGetValue(key, out Texture2D old))
				{
					UnityEngine.Object.Destroy(old);
					TextureCache.Remove(key);
				}
			}
			catch (Exception ex)
			{
				Log.Warning($"[ArtAIColonistAvatars] Failed restoring version: {ex}");
			}
		}

		/// <summary>
		/// Builds the index order used by the version methods: archived files sorted by name with
		/// an ordinal case-insensitive comparison, then the active file last if it exists.
		/// </summary>
		private static List<string> GetSortedVersionFiles(string key, string dir)
		{
			List<string> list = new List<string>();
			string active = GetAvatarPath(key);
			string[] versions = Directory.GetFiles(dir, key + "_v*.jpg");
			Array.Sort(versions, StringComparer.OrdinalIgnoreCase);
			list.AddRange(versions);
			if (File.Exists(active))
			{
				list.Add(active);
			}
			return list;
		}

		/// <summary>
		/// Queues every given pawn that is not already generating and reports progress through
		/// onProgress as (done, total), starting with (0, total) once everything is queued. The API
		/// key is checked once up front, so a missing key gives one message rather than one per
		/// pawn. The IsGenerating filter runs before any pawn is queued, so a pawn listed twice is
		/// queued twice.
		/// </summary>
		public static void RequestAvatarBatch(List<Pawn> pawns, Action<int, int> onProgress = null)
		{
			if (pawns == null || pawns.Count == 0)
			{
				return;
			}

			if (ArtAIColonistAvatarsMod.Settings.provider != AiProvider.Pollinations &&
				string.IsNullOrWhiteSpace(ArtAIColonistAvatarsMod.Settings.apiKey))
			{
				Messages.Message("ArtAI_MissingApiKey".Translate(), MessageTypeDefOf.RejectInput, false);
				return;
			}

			// Captured by the finish closure and only touched on the main thread, because
			// FinishGenerationJob runs from main-thread actions.
			int completed = 0;
			List<Pawn> targets = pawns.Where(p => p != null && !IsGenerating(p)).ToList();
			int queued = targets.Count;
			if (queued == 0)
			{
				return;
			}

			Action finish = () =>
			{
				completed++;
				onProgress?.Invoke(completed, queued);
				// Shows the completion message once the last job ends; failures count as well as
				// successes.
				if (completed >= queued)
				{
					Messages.Message("ArtAI_BatchDone".Translate(), MessageTypeDefOf.TaskCompletion, false);
				}
			};

			foreach (Pawn pawn in targets)
			{
				QueueAvatarGeneration(pawn, showQueuedMessage: false, onFinished: finish);
			}

			onProgress?.Invoke(0, queued);
			Messages.Message("ArtAI_Queued".Translate(), MessageTypeDefOf.TaskCompletion, false);
		}

		/// <summary>
		/// Saves and loads the two prompt maps under fixed node names; loading a save without those
		/// nodes can leave them null, so they are replaced with empty maps.
		/// </summary>
		public static void ExposeData()
		{
			Scribe_Collections.Look(ref CustomPromptByPawn, "customPromptByPawn", LookMode.Value, LookMode.Value);
			Scribe_Collections.Look(ref LastUsedPromptByPawn, "lastUsedPromptByPawn", LookMode.Value, LookMode.Value);
			if (CustomPromptByPawn == null)
			{
				CustomPromptByPawn = new Dictionary<string, string>();
			}
			if (LastUsedPromptByPawn == null)
			{
				LastUsedPromptByPawn = new Dictionary<string, string>();
			}
		}

		/// <summary>
		/// Runs everything the worker posted. It must be called regularly from the main thread,
		/// since avatar saving, messages and in-progress decrements happen only here. The queue is
		/// emptied under the lock and the actions run outside it, so an action that posts another
		/// neither deadlocks nor runs it in the same call.
		/// </summary>
		public static void ProcessMainThreadActions()
		{
			List<Action> pending = null;
			lock (MainThreadLock)
			{
				if (MainThreadActions.Count > 0)
				{
					pending = new List<Action>(MainThreadActions.Count);
					while (MainThreadActions.Count > 0)
					{
						pending.Add(MainThreadActions.Dequeue());
					}
				}
			}

			if (pending == null)
			{
				return;
			}

			foreach (Action action in pending)
			{
				// Each action is isolated so one failure does not stop the rest.
				try
				{
					action();
				}
				catch (Exception ex)
				{
					Log.Warning($"[ArtAIColonistAvatars] Main-thread action failed: {ex}");
				}
			}
		}

		/// <summary>
		/// Called from the worker thread; the lock pairs with the drain in
		/// ProcessMainThreadActions.
		/// </summary>
		private static void EnqueueMainThread(Action action)
		{
			lock (MainThreadLock)
			{
				MainThreadActions.Enqueue(action);
			}
		}

		/// <summary>
		/// True while at least one job for this pawn is queued or running; the pawn must be
		/// non-null because GetPawnKey reads its fields.
		/// </summary>
		public static bool IsGenerating(Pawn pawn)
		{
			return InProgress.TryGetValue(GetPawnKey(pawn), out int count) && count > 0;
		}

		/// <summary>
		/// Returns null if no request is recorded for the pawn, an empty string once a request has
		/// started, or the failure text after a failed one.
		/// </summary>
		public static string GetLastError(Pawn pawn)
		{
			LastError.TryGetValue(GetPawnKey(pawn), out string error);
			return error;
		}

		public static string GetCustomPrompt(Pawn pawn)
		{
			if (pawn == null)
			{
				return string.Empty;
			}

			CustomPromptByPawn.TryGetValue(GetPawnKey(pawn), out string prompt);
			return prompt ?? string.Empty;
		}

		/// <summary>
		/// Null or whitespace-only input removes the entry; other input is stored trimmed.
		/// </summary>
		public static void SetCustomPrompt(Pawn pawn, string prompt)
		{
			if (pawn == null)
			{
				return;
			}

			string key = GetPawnKey(pawn);
			string cleaned = prompt ?? string.Empty;
			if (string.IsNullOrWhiteSpace(cleaned))
			{
				CustomPromptByPawn.Remove(key);
			}
			else
			{
				CustomPromptByPawn[key] = cleaned.Trim();
			}
		}

		public static string GetLastUsedPrompt(Pawn pawn)
		{
			if (pawn == null)
			{
				return string.Empty;
			}

			LastUsedPromptByPawn.TryGetValue(GetPawnKey(pawn), out string prompt);
			return prompt ?? string.Empty;
		}

		/// <summary>
		/// Returns the cached texture, or loads the active file from disk and caches it. A missing
		/// file is not remembered, so each call checks disk again until an avatar is saved. A file
		/// that fails to decode is remembered as null until the next save, restore or reset.
		/// </summary>
		public static Texture2D GetAvatar(Pawn pawn)
		{
			string key = GetPawnKey(pawn);
			if (TextureCache.TryGetValue(key, out Texture2D cached))
			{
				return cached;
			}

			string avatarPath = GetAvatarPath(key);
			if (!File.Exists(avatarPath))
			{
				return null;
			}

			try
			{
				byte[] data = File.ReadAllBytes(avatarPath);
				Texture2D texture = new Texture2D(2, 2, TextureFormat.RGB24, false);
				if (ImageConversion.LoadImage(texture, data))
				{
					texture.name = $"ArtAIAvatar_{key}";
					TextureCache[key] = texture;
					return texture;
				}
				UnityEngine.Object.Destroy(texture);
				TextureCache[key] = null;
			}
			catch (Exception ex)
			{
				Log.Warning($"[ArtAIColonistAvatars] Failed loading avatar: {ex}");
			}

			return null;
		}

		/// <summary>
		/// Single-pawn entry point; shows the queued message.
		/// </summary>
		public static void RequestAvatar(Pawn pawn)
		{
			QueueAvatarGeneration(pawn, showQueuedMessage: true);
		}

		/// <summary>
		/// Runs on the main thread and does all pawn reading here. It snapshots settings, raises
		/// the pawn's in-progress count, clears its error, builds and records the full prompt, then
		/// hands a job to the worker. It returns false only for a null pawn or for a missing API
		/// key on a provider that needs one; in those cases nothing is queued and onFinished is
		/// never called.
		/// </summary>
		private static bool QueueAvatarGeneration(Pawn pawn, bool showQueuedMessage, Action onFinished = null)
		{
			if (pawn == null)
			{
				return false;
			}

			ArtAISettings settings = CreateSettingsSnapshot();
			if (settings.provider != AiProvider.Pollinations &&
				string.IsNullOrWhiteSpace(settings.apiKey))
			{
				Messages.Message("ArtAI_MissingApiKey".Translate(), MessageTypeDefOf.RejectInput, false);
				return false;
			}

			string key = GetPawnKey(pawn);
			// Starts the count at zero so the increment below works for a first request.
			if (!InProgress.ContainsKey(key))
			{
				InProgress[key] = 0;
			}

			InProgress[key] = InProgress[key] + 1;
			LastError[key] = string.Empty;

			string profile = BuildPawnProfileText(pawn);
			string customPrompt = GetCustomPrompt(pawn);
			string prompt = BuildPrompt(pawn, profile, customPrompt);
			LastUsedPromptByPawn[key] = prompt;

			EnqueueGenerationJob(new AvatarGenerationJob
			{
				Pawn = pawn,
				Key = key,
				Prompt = prompt,
				CustomPrompt = customPrompt,
				Settings = settings,
				OnFinished = onFinished
			});

			if (showQueuedMessage)
			{
				Messages.Message("ArtAI_Queued".Translate(), MessageTypeDefOf.TaskCompletion, false);
			}

			return true;
		}

		/// <summary>
		/// Adds a job and starts a worker only if none is running; the flag is tested and set
		/// inside the lock, so two callers cannot both see it false.
		/// </summary>
		private static void EnqueueGenerationJob(AvatarGenerationJob job)
		{
			bool shouldStart = false;
			lock (GenerationQueueLock)
			{
				GenerationQueue.Enqueue(job);
				if (!generationWorkerRunning)
				{
					generationWorkerRunning = true;
					shouldStart = true;
				}
			}

			if (shouldStart)
			{
				Task.Run(ProcessGenerationQueue);
			}
		}

		/// <summary>
		/// Drains the queue one job at a time on a thread-pool thread. The empty check and the flag
		/// reset share a lock with EnqueueGenerationJob's test, so a job added at that moment is
		/// either picked up here or starts a new worker. Consecutive requests are separated by a
		/// 500 ms pause.
		/// </summary>
		private static async Task ProcessGenerationQueue()
		{
			while (true)
			{
				AvatarGenerationJob job;
				lock (GenerationQueueLock)
				{
					if (GenerationQueue.Count == 0)
					{
						generationWorkerRunning = false;
						break;
					}
					job = GenerationQueue.Dequeue();
				}

				await ProcessGenerationJob(job).ConfigureAwait(false);
				await Task.Delay(500).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Runs on the worker thread. Network work happens here; decoding, saving, messages and the
		/// in-progress decrement are posted to the main thread because they touch Unity textures
		/// and game state. Each outcome posts one action that calls FinishGenerationJob, which
		/// keeps the counts and batch progress in step.
		/// </summary>
		private static async Task ProcessGenerationJob(AvatarGenerationJob job)
		{
			try
			{
				byte[] imageBytes = await GenerateWithSelectedProvider(job.Prompt, job.CustomPrompt, job.Settings).ConfigureAwait(false);
				// An empty result is turned into an exception here so it goes through the normal
				// failure path.
				if (imageBytes == null || imageBytes.Length == 0)
				{
					throw new Exception("Provider returned empty image.");
				}

				EnqueueMainThread(() =>
				{
					try
					{
						SaveCompressedAvatar(job.Pawn, imageBytes);
						Messages.Message("ArtAI_GeneratedOk".Translate(job.Pawn.LabelShortCap), MessageTypeDefOf.TaskCompletion, false);
					}
					catch (Exception ex)
					{
						LastError[job.Key] = ex.Message;
						Messages.Message("ArtAI_GeneratedFail".Translate(TrimForUi(ex.Message)), MessageTypeDefOf.RejectInput, false);
						Log.Warning($"[ArtAIColonistAvatars] Failed to save avatar for {job.Pawn.Name}: {ex}");
					}
					finally
					{
						// Placed in finally so the count drops and the batch callback runs even
						// when saving throws.
						FinishGenerationJob(job);
					}
				});
			}
			catch (Exception ex)
			{
				EnqueueMainThread(() =>
				{
					// HttpClient timeouts arrive as TaskCanceledException, so they are reported
					// with a fixed timeout message instead of the exception text.
					LastError[job.Key] = ex is TaskCanceledException
						? "Request timed out. Try again or switch provider/model."
						: ex.Message;
					Messages.Message("ArtAI_GeneratedFail".Translate(TrimForUi(LastError[job.Key])), MessageTypeDefOf.RejectInput, false);
					FinishGenerationJob(job);
					Log.Warning($"[ArtAIColonistAvatars] Avatar generation failed for {job.Pawn.Name}: {ex}");
				});
			}
		}

		/// <summary>
		/// Decrements the pawn's count without going below zero, even if ResetCache removed the
		/// entry while the job was out, then calls the job's callback. Example: after a reset, the
		/// missing entry counts as 0 and max(0, -1) stores 0.
		/// </summary>
		private static void FinishGenerationJob(AvatarGenerationJob job)
		{
			InProgress[job.Key] = Mathf.Max(0, (InProgress.ContainsKey(job.Key) ? InProgress[job.Key] : 0) - 1);
			job.OnFinished?.Invoke();
		}

		/// <summary>
		/// Copies every setting into a new object, so the worker reads fixed values while the live
		/// settings may still be edited. Any new setting used by generation must be copied here
		/// too, or queued jobs will see its default.
		/// </summary>
		private static ArtAISettings CreateSettingsSnapshot()
		{
			ArtAISettings s = ArtAIColonistAvatarsMod.Settings;
			return new ArtAISettings
			{
				provider = s.provider,
				apiKey = s.apiKey,
				geminiModel = s.geminiModel,
				openAiModel = s.openAiModel,
				pollinationsModel = s.pollinationsModel,
				stabilityStylePreset = s.stabilityStylePreset,
				grokModel = s.grokModel,
				maxPixels = s.maxPixels,
				jpegQuality = s.jpegQuality,
				artStyle = s.artStyle,
				useMoodExpression = s.useMoodExpression,
				showHud = s.showHud
			};
		}

		/// <summary>
		/// Checks the chosen provider with a light request and returns text starting with "OK:" or
		/// "Error:". Any exception becomes "Error:" text, so the caller always gets a string.
		/// Pollinations needs no key and is checked by fetching a tiny 64x64 image with the chosen
		/// model.
		/// </summary>
		public static async Task<string> TestProviderAsync(ArtAISettings settings)
		{
			try
			{
				if (settings.provider == AiProvider.Pollinations)
				{
					string model = string.IsNullOrWhiteSpace(settings.pollinationsModel) ? "flux" : settings.pollinationsModel.Trim();
					string pingUrl = "https://image.pollinations.ai/prompt/test?width=64&height=64&model=" +
						Uri.EscapeDataString(model) +
						"&nologo=true";
					HttpResponseMessage ping = await HttpClient.GetAsync(pingUrl).ConfigureAwait(false);
					return ping.IsSuccessStatusCode
						? "OK: Pollinations is reachable."
						: $"Error: Pollinations returned {(int)ping.StatusCode} {ping.ReasonPhrase}.";
				}

				// Every other provider needs a key, so an empty one fails before any request.
				if (string.IsNullOrWhiteSpace(settings.apiKey))
				{
					return "Error: API key is empty.";
				}

				if (settings.provider == AiProvider.Gemini)
				{
					// Gemini receives the key as a query parameter; the other providers use a
					// Bearer header.
					string url = "https://generativelanguage.googleapis.com/v1beta/models?key=" + settings.apiKey;
					var response = await HttpClient.GetAsync(url).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						return "OK: Gemini key accepted.";
					}
					string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					return $"Error: Gemini {(int)response.StatusCode} {response.ReasonPhrase}. {TrimForUi(body)}";
				}

				if (settings.provider == AiProvider.OpenAI)
				{
					using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, "https://api.openai.com/v1/models");
					req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.apiKey);
					var response = await HttpClient.SendAsync(req).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						return "OK: OpenAI key accepted.";
					}
					string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					return $"Error: OpenAI {(int)response.StatusCode} {response.ReasonPhrase}. {TrimForUi(body)}";
				}

				if (settings.provider == AiProvider.Stability)
				{
					using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, "https://api.stability.ai/v1/user/balance");
					req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.apiKey);
					var response = await HttpClient.SendAsync(req).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						return "OK: Stability key accepted.";
					}
					string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					return $"Error: Stability {(int)response.StatusCode} {response.ReasonPhrase}. {TrimForUi(body)}";
				}

				if (settings.provider == AiProvider.Grok)
				{
					using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, "https://api.x.ai/v1/models");
					req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.apiKey);
					var response = await HttpClient.SendAsync(req).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						return "OK: Grok (xAI) key accepted.";
					}
					string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					return $"Error: Grok {(int)response.StatusCode} {response.ReasonPhrase}. {TrimForUi(body)}";
				}

				return "Error: Unknown provider.";
			}
			catch (Exception ex)
			{
				return "Error: " + ex.Message;
			}
		}

		/// <summary>
		/// Dispatches on the snapshot's provider; any value other than the four named ones falls
		/// through to Pollinations. Only Stability and Pollinations receive the custom prompt
		/// separately, because they send the shortened prompt from BuildCompactPrompt; the others
		/// send the full prompt, which already contains it.
		/// </summary>
		private static async Task<byte[]> GenerateWithSelectedProvider(string prompt, string customPrompt, ArtAISettings settings)
		{
			if (settings.provider == AiProvider.Gemini)
			{
				return await GenerateWithGemini(prompt, settings).ConfigureAwait(false);
			}

			if (settings.provider == AiProvider.OpenAI)
			{
				return await GenerateWithOpenAi(prompt, settings).ConfigureAwait(false);
			}

			if (settings.provider == AiProvider.Stability)
			{
				return await GenerateWithStability(prompt, customPrompt, settings).ConfigureAwait(false);
			}

			if (settings.provider == AiProvider.Grok)
			{
				return await GenerateWithGrok(prompt, settings).ConfigureAwait(false);
			}

			return await GenerateWithPollinations(prompt, customPrompt, settings).ConfigureAwait(false);
		}

		/// <summary>
		/// Sends the full prompt as one text part, asks for text and image output, and takes the
		/// first string value under a "data" key in the reply as the base64 image. The JSON is
		/// assembled by hand, so the prompt must pass through JsonEscape. Invalid base64 throws
		/// FormatException, which ProcessGenerationJob reports like any other failure.
		/// </summary>
		private static async Task<byte[]> GenerateWithGemini(string prompt, ArtAISettings settings)
		{
			string endpoint =
				$"https://generativelanguage.googleapis.com/v1beta/models/{settings.geminiModel}:generateContent?key={settings.apiKey}";

			string escaped = JsonEscape(prompt);
			string payload =
				"{\"contents\":[{\"parts\":[{\"text\":\"" +
				escaped +
				"\"}]}],\"generationConfig\":{\"responseModalities\":[\"TEXT\",\"IMAGE\"]}}";

			using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, endpoint)
			{
				Content = new StringContent(payload, Encoding.UTF8, "application/json")
			};

			var response = await HttpClient.SendAsync(req).ConfigureAwait(false);
			string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				throw new Exception($"Gemini request failed: {(int)response.StatusCode} {response.ReasonPhrase}. Response: {TrimForUi(body)}");
			}

			string b64 = FindJsonStringValue(body, "data");
			if (string.IsNullOrWhiteSpace(b64))
			{
				throw new Exception("Gemini did not return image data.");
			}

			return Convert.FromBase64String(b64);
		}

		/// <summary>
		/// Requests one 512x512 image as base64 JSON and reads the first "b64_json" value.
		/// </summary>
		private static async Task<byte[]> GenerateWithOpenAi(string prompt, ArtAISettings settings)
		{
			string endpoint = "https://api.openai.com/v1/images/generations";
			string payload =
				"{\"model\":\"" + JsonEscape(settings.openAiModel) +
				"\",\"prompt\":\"" + JsonEscape(prompt) +
				"\",\"size\":\"512x512\",\"response_format\":\"b64_json\"}";

			using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, endpoint);
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.apiKey);
			req.Content = new StringContent(payload, Encoding.UTF8, "application/json");

			var response = await HttpClient.SendAsync(req).ConfigureAwait(false);
			string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				throw new Exception($"OpenAI request failed: {(int)response.StatusCode} {response.ReasonPhrase}. Response: {TrimForUi(body)}");
			}

			string b64 = FindJsonStringValue(body, "b64_json");
			if (string.IsNullOrWhiteSpace(b64))
			{
				throw new Exception("OpenAI did not return b64 image.");
			}

			return Convert.FromBase64String(b64);
		}

		/// <summary>
		/// Same request shape as OpenAI, sent to the xAI endpoint with n set to 1 and no size
		/// field.
		/// </summary>
		private static async Task<byte[]> GenerateWithGrok(string prompt, ArtAISettings settings)
		{
			string endpoint = "https://api.x.ai/v1/images/generations";
			string payload =
				"{\"model\":\"" + JsonEscape(settings.grokModel) + "\"," +
				"\"prompt\":\"" + JsonEscape(prompt) + "\"," +
				"\"response_format\":\"b64_json\",\"n\":1}";

			using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, endpoint);
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.apiKey);
			req.Content = new StringContent(payload, Encoding.UTF8, "application/json");

			var response = await HttpClient.SendAsync(req).ConfigureAwait(false);
			string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				throw new Exception($"Grok request failed: {(int)response.StatusCode} {response.ReasonPhrase}. Response: {TrimForUi(body)}");
			}

			string b64 = FindJsonStringValue(body, "b64_json");
			if (string.IsNullOrWhiteSpace(b64))
			{
				throw new Exception("Grok did not return b64 image.");
			}

			return Convert.FromBase64String(b64);
		}

		/// <summary>
		/// Tries each candidate model twice and returns the first response that is at least 256
		/// bytes and is either labelled as an image or starts like one. Distinct removes repeats,
		/// so choosing flux or turbo gives two models (4 attempts) and any other choice gives three
		/// (6 attempts). With the 90-second timeout, six attempts can take about nine minutes. If
		/// all fail, the last error is rethrown, so a timeout stays recognizable to
		/// ProcessGenerationJob.
		/// </summary>
		private static async Task<byte[]> GenerateWithPollinations(string prompt, string customPrompt, ArtAISettings settings)
		{
			string shortPrompt = BuildCompactPrompt(prompt, customPrompt);
			// The compact prompt becomes part of the URL path, so it is percent-escaped.
			string finalPrompt = Uri.EscapeDataString(shortPrompt);
			string chosenModel = string.IsNullOrWhiteSpace(settings.pollinationsModel) ? "flux" : settings.pollinationsModel.Trim();
			List<string> candidateModels = new[] { chosenModel, "flux", "turbo" }.Distinct().ToList();
			Exception lastError = null;

			foreach (string currentModel in candidateModels)
			{
				for (int attempt = 0; attempt < 2; attempt++)
				{
					try
					{
						// A new seed for each attempt makes every retry a different request URL.
						int seed = Rand.Range(1, 9999999);
						int width = 384;
						int height = 384;
						string url =
							$"https://image.pollinations.ai/prompt/{finalPrompt}?width={width}&height={height}&model={Uri.EscapeDataString(currentModel)}&seed={seed}&nologo=true";

						HttpResponseMessage response = await HttpClient.GetAsync(url).ConfigureAwait(false);
						if (!response.IsSuccessStatusCode)
						{
							string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
							throw new Exception($"Pollinations request failed: {(int)response.StatusCode} {response.ReasonPhrase}. Response: {TrimForUi(body)}");
						}

						// Empty when the response has no content type, which leaves the byte check
						// below to decide.
						string contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
						byte[] imageBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
						if (imageBytes == null || imageBytes.Length < 256)
						{
							throw new Exception("Pollinations returned too little image data.");
						}

						// Either a content type mentioning image or recognizable leading bytes is
						// enough.
						if (!contentType.Contains("image") && !LooksLikeImage(imageBytes))
						{
							throw new Exception("Pollinations returned non-image payload.");
						}

						return imageBytes;
					}
					catch (TaskCanceledException tce)
					{
						lastError = tce;
					}
					catch (Exception ex)
					{
						lastError = ex;
					}
				}
			}

			throw lastError ?? new Exception("Pollinations request failed.");
		}

		/// <summary>
		/// Posts the compact prompt as multipart form fields asking for a 512x512 JPEG, with the
		/// style preset defaulting to "digital-art". The response body is returned as the image
		/// bytes; an empty body is rejected later by ProcessGenerationJob.
		/// </summary>
		private static async Task<byte[]> GenerateWithStability(string prompt, string customPrompt, ArtAISettings settings)
		{
			string endpoint = "https://api.stability.ai/v2beta/stable-image/generate/core";
			using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, endpoint);
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.apiKey);
			req.Headers.Accept.ParseAdd("image/*");

			// Not disposed separately: once assigned as req's content it is disposed together with
			// req.
			MultipartFormDataContent form = new MultipartFormDataContent();
			form.Add(new StringContent(BuildCompactPrompt(prompt, customPrompt)), "prompt");
			form.Add(new StringContent("jpeg"), "output_format");
			form.Add(new StringContent("512"), "width");
			form.Add(new StringContent("512"), "height");
			form.Add(new StringContent(string.IsNullOrWhiteSpace(settings.stabilityStylePreset) ? "digital-art" : settings.stabilityStylePreset), "style_preset");
			req.Content = form;

			var response = await HttpClient.SendAsync(req).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				throw new Exception($"Stability request failed: {(int)response.StatusCode} {response.ReasonPhrase}. Response: {TrimForUi(body)}");
			}

			return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Escapes backslash, double quote, newline, carriage return and tab so the value can sit
		/// inside a JSON string literal; null becomes an empty string. Example: a"b becomes a\"b.
		/// </summary>
		private static string JsonEscape(string value)
		{
			if (value == null)
			{
				return string.Empty;
			}

			StringBuilder sb = new StringBuilder(value.Length + 8);
			foreach (char c in value)
			{
				switch (c)
				{
					case '\\': sb.Append("\\\\"); break;
					case '"': sb.Append("\\\""); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default: sb.Append(c); break;
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// A text scan, not a JSON parser. It finds the quoted key, then the next colon and the
		/// next quote, and reads until an unescaped quote while decoding simple escapes. The first
		/// occurrence that yields a closed string is returned; null means no match. Example:
		/// {"data":"a\/b"} returns a/b.
		/// </summary>
		private static string FindJsonStringValue(string json, string key)
		{
			if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
			{
				return null;
			}

			string token = "\"" + key + "\"";
			int searchFrom = 0;
			while (searchFrom < json.Length)
			{
				int keyIndex = json.IndexOf(token, searchFrom, StringComparison.Ordinal);
				if (keyIndex < 0)
				{
					return null;
				}

				int colonIndex = json.IndexOf(':', keyIndex + token.Length);
				if (colonIndex < 0)
				{
					return null;
				}

				int quoteStart = json.IndexOf('"', colonIndex + 1);
				if (quoteStart < 0)
				{
					return null;
				}

				StringBuilder value = new StringBuilder();
				bool escaping = false;
				for (int i = quoteStart + 1; i < json.Length; i++)
				{
					char c = json[i];
					if (escaping)
					{
						switch (c)
						{
							case '\\': value.Append('\\'); break;
							case '"': value.Append('"'); break;
							case 'n': value.Append('\n'); break;
							case 'r': value.Append('\r'); break;
							case 't': value.Append('\t'); break;
							case '/': value.Append('/'); break;
							default: value.Append(c); break;
						}
						escaping = false;
						continue;
					}

					if (c == '\\')
					{
						escaping = true;
						continue;
					}

					if (c == '"')
					{
						return value.ToString();
					}

					value.Append(c);
				}

				searchFrom = quoteStart + 1;
			}

			return null;
		}

		/// <summary>
		/// Flattens line breaks to spaces and caps the text at 280 characters plus "..." so service
		/// error bodies fit in a game message; blank input becomes "(empty)". Example: a
		/// 300-character body returns its first 280 characters followed by "...".
		/// </summary>
		private static string TrimForUi(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return "(empty)";
			}

			string clean = text.Replace("\r", " ").Replace("\n", " ");
			if (clean.Length > 280)
			{
				return clean.Substring(0, 280) + "...";
			}

			return clean;
		}

		/// <summary>
		/// Builds the shorter prompt sent to Pollinations and Stability: fixed portrait rules
		/// first, then up to 500 characters of custom text, then up to 2200 characters of the full
		/// prompt. Because the rules and custom text come first, they survive when the full prompt
		/// is cut. Example: a 3000-character full prompt loses its last 800 characters, which is
		/// where the profile text ends.
		/// </summary>
		private static string BuildCompactPrompt(string fullPrompt, string customPrompt)
		{
			string hardRules = "portrait avatar, bust shot, face centered, exact likeness, clean background, no text";

			if (!string.IsNullOrWhiteSpace(customPrompt))
			{
				string trimmedCustom = customPrompt.Trim();
				if (trimmedCustom.Length > 500)
				{
					trimmedCustom = trimmedCustom.Substring(0, 500);
				}
				hardRules += ", user requirements (strict): " + trimmedCustom;
			}

			if (string.IsNullOrWhiteSpace(fullPrompt))
			{
				return hardRules;
			}

			string truncated = fullPrompt.Length > 2200 ? fullPrompt.Substring(0, 2200) : fullPrompt;
			return hardRules + ", " + truncated;
		}

		/// <summary>
		/// Checks leading signature bytes; in GenerateWithPollinations this is only reached with at
		/// least 256 bytes.
		/// </summary>
		private static bool LooksLikeImage(byte[] data)
		{
			if (data == null || data.Length < 8)
			{
				return false;
			}

			// PNG
			if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
			{
				return true;
			}

			// JPEG
			if (data[0] == 0xFF && data[1] == 0xD8)
			{
				return true;
			}

			// WEBP (RIFF....WEBP)
			if (data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 &&
				data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Runs on the main thread from a posted action. It decodes the service image, scales it to
		/// a square of maxPixels clamped to 96-512, and encodes a JPEG at a quality clamped to
		/// 40-90. It then archives any existing active file under the next free "_v" number, writes
		/// the new file and swaps the cached texture. It reads the live settings at save time, not
		/// the job's snapshot. Example: maxPixels 1000 and quality 95 give a 512x512 JPEG at
		/// quality 90.
		/// </summary>
		private static void SaveCompressedAvatar(Pawn pawn, byte[] sourceBytes)
		{
			string key = GetPawnKey(pawn);
			ArtAISettings settings = ArtAIColonistAvatarsMod.Settings;
			int target = Mathf.Clamp(settings.maxPixels, 96, 512);
			int quality = Mathf.Clamp(settings.jpegQuality, 40, 90);

			Texture2D source = new Texture2D(2, 2, TextureFormat.RGB24, false);
			if (!ImageConversion.LoadImage(source, sourceBytes))
			{
				throw new Exception("Failed to decode generated image.");
			}

			// A non-square source is stretched to the square target.
			Texture2D resized = ResizeTexture(source, target, target);
			byte[] jpg = ImageConversion.EncodeToJPG(resized, quality);
			Directory.CreateDirectory(GetStorageDirectory());
			string avatarPath = GetAvatarPath(key);
			if (File.Exists(avatarPath))
			{
				string directory = GetStorageDirectory();
				int nextIndex = 0;
				while (File.Exists(Path.Combine(directory, $"{key}_v{nextIndex}.jpg")))
				{
					nextIndex++;
				}
				File.Copy(avatarPath, Path.Combine(directory, $"{key}_v{nextIndex}.jpg"));
			}
			File.WriteAllBytes(avatarPath, jpg);

			if (TextureCache.TryGetValue(key, out Texture2D old))
			{
				UnityEngine.Object.Destroy(old);
			}
			// The resized texture becomes the cached avatar, so only the decoded source is
			// destroyed below.
			TextureCache[key] = resized;

			UnityEngine.Object.Destroy(source);
		}

		/// <summary>
		/// Draws the source into a temporary render texture of the target size and reads it back
		/// into a new RGB24 texture. ReadPixels copies from the active render texture, so rt is
		/// made active first and the previous one is restored afterwards; the temporary is then
		/// released back to Unity's pool.
		/// </summary>
		private static Texture2D ResizeTexture(Texture2D source, int width, int height)
		{
			RenderTexture rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
			RenderTexture old = RenderTexture.active;
			Graphics.Blit(source, rt);
			RenderTexture.active = rt;

			Texture2D result = new Texture2D(width, height, TextureFormat.RGB24, false);
			result.ReadPixels(new Rect(0, 0, width, height), 0, 0);
			result.Apply();

			RenderTexture.active = old;
			RenderTexture.ReleaseTemporary(rt);
			return result;
		}

		/// <summary>
		/// Builds the full prompt from an identity sheet, fixed portrait instructions with the
		/// style block, sex and facial-hair rules, the custom text, and the profile from
		/// BuildPawnProfileText. Age is floored, so 12.9 years gives 12 and "child"; 13 to 17 give
		/// "teen" and 18 and up give "adult". A beard def named "NoBeard" counts as no beard. The
		/// mood line appears only when the live setting is on, and that setting is read at queue
		/// time.
		/// </summary>
		private static string BuildPrompt(Pawn pawn, string profile, string customPrompt)
		{
			int age = Mathf.FloorToInt(pawn.ageTracker.AgeBiologicalYearsFloat);
			string lifeStage = age < 13 ? "child" : age < 18 ? "teen" : "adult";
			string hairLength = InferHairLength(pawn.story?.hairDef?.defName);
			string tattooState = HasAnyTattoo(pawn) ? "present" : "none";

			string sexLock = pawn.gender == Gender.Female
				? "Sex lock: female. Feminine facial structure and proportions. Never depict as male."
				: pawn.gender == Gender.Male
					? "Sex lock: male. Masculine facial structure and proportions. Never depict as female."
					: "Sex lock: neutral presentation.";

			string facialHairLock = pawn.style?.beardDef != null && pawn.style.beardDef.defName != "NoBeard"
				? $"Facial hair: match beard style {pawn.style.beardDef.defName}."
				: "Facial hair: none. Do not add beard, moustache, stubble, goatee or sideburns.";

			string bodyBuild = DescribeBodyType(pawn.story?.bodyType?.defName);
			string stylePrompt = GetStylePromptBlock(ArtAIColonistAvatarsMod.Settings.artStyle);

			string identitySheet =
				"Primary identity (highest priority, do not violate):\n" +
				$"- sex: {pawn.gender}\n" +
				$"- biological age: {age} ({lifeStage})\n" +
				"- body build: " + bodyBuild + "\n" +
				"- skin color: " + SkinColorName(pawn.story?.SkinColor ?? Color.gray) + "\n" +
				"- hair style def: " + (pawn.story?.hairDef?.defName ?? "Unknown") + "\n" +
				"- hair length: " + hairLength + "\n" +
				"- beard def: " + (pawn.style?.beardDef?.defName ?? "None") + "\n" +
				"- hair color: " + HairColorName(GetHairColor(pawn)) + "\n" +
				"- eye color: " + EyeColorName(GetEyeColor(pawn)) + "\n" +
				"- tattoos: " + tattooState + "\n";

			if (ArtAIColonistAvatarsMod.Settings.useMoodExpression)
			{
				identitySheet += "- facial expression: " + DescribeMood(pawn) + "\n";
			}

			string userRequirements = string.IsNullOrWhiteSpace(customPrompt)
				? string.Empty
				: "\n\nUSER REQUIREMENTS (strict, must obey):\n" + customPrompt.Trim();

			return
				identitySheet +
				"\n\nCreate a clean bust portrait avatar of this RimWorld colonist. " +
				$"{stylePrompt} " +
				"No text, no watermark, no logos, no background clutter. " +
				"Head and shoulders only, face centered. " +
				$"Age group: {lifeStage}. Biological age: {age}. " +
				"Hair length: " + hairLength + ". " +
				"Tattoo state: " + tattooState + ". " +
				"Strongly preserve body build, hair shape, beard presence, skin tone and eye color. " +
				"Body build must be clearly visible in the portrait (heavy characters have round full face and double chin, slim characters have narrow face). " +
				"Do not swap biological sex. Do not change hair color or length; do not invent facial hair.\n\n" +
				sexLock + "\n" +
				facialHairLock +
				userRequirements +
				"\n\nPawn profile (strict):\n" +
				profile +
				"\n\nOutput only one image.";
		}

		/// <summary>
		/// Writes name, appearance fields and tattoos one per line. Then come apparel labels
		/// without repeats, non-empty trait labels, and the four highest skills as label:level;
		/// ties keep the pawn's skill order because OrderByDescending is stable. Any section whose
		/// list is missing or empty is left out.
		/// </summary>
		private static string BuildPawnProfileText(Pawn pawn)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Name: " + (pawn.Name?.ToStringFull ?? pawn.LabelCap));
			sb.AppendLine($"Gender: {pawn.gender}");
			sb.AppendLine($"Biological age: {Mathf.FloorToInt(pawn.ageTracker.AgeBiologicalYearsFloat)}");
			sb.AppendLine("Body build: " + DescribeBodyType(pawn.story?.bodyType?.defName));
			sb.AppendLine("Skin color: " + SkinColorName(pawn.story?.SkinColor ?? Color.gray));
			sb.AppendLine("Hair color: " + HairColorName(GetHairColor(pawn)));
			sb.AppendLine("Hair style: " + (pawn.story?.hairDef?.defName ?? "Unknown"));
			sb.AppendLine("Hair length: " + InferHairLength(pawn.story?.hairDef?.defName));
			sb.AppendLine("Head type: " + (pawn.story?.headType?.defName ?? "Unknown"));
			sb.AppendLine("Beard: " + (pawn.style?.beardDef?.defName ?? "None"));
			sb.AppendLine("Eye color: " + EyeColorName(GetEyeColor(pawn)));
			sb.AppendLine("Tattoo body: " + (pawn.style?.BodyTattoo?.defName ?? "None"));
			sb.AppendLine("Tattoo face: " + (pawn.style?.FaceTattoo?.defName ?? "None"));

			if (pawn.apparel?.WornApparel != null && pawn.apparel.WornApparel.Count > 0)
			{
				List<string> apparel = pawn.apparel.WornApparel.Select(a => a.def.label).Distinct().ToList();
				sb.AppendLine("Visible apparel: " + string.Join(", ", apparel));
			}

			if (pawn.story?.traits?.allTraits != null && pawn.story.traits.allTraits.Count > 0)
			{
				IEnumerable<string> traits = pawn.story.traits.allTraits.Select(t => t.LabelCap.ToString()).Where(s => !string.IsNullOrWhiteSpace(s));
				sb.AppendLine("Traits: " + string.Join(", ", traits));
			}

			if (pawn.skills?.skills != null && pawn.skills.skills.Count > 0)
			{
				IEnumerable<string> skills = pawn.skills.skills
					.OrderByDescending(s => s.Level)
					.Take(4)
					.Select(s => $"{s.def.label}:{s.Level}");
				sb.AppendLine("Top skills: " + string.Join(", ", skills));
			}

			return sb.ToString();
		}

		private static string SkinColorName(Color color)
		{
			return FindClosestColorName(color, SkinPalette);
		}

		private static string HairColorName(Color color)
		{
			return FindClosestColorName(color, HairPalette);
		}

		private static string EyeColorName(Color color)
		{
			return FindClosestColorName(color, EyePalette);
		}

		/// <summary>
		/// Rounds the color to 0-255 channels and returns the palette name with the smallest
		/// squared RGB distance; a strict comparison means ties keep the earlier entry. Example:
		/// pure white (255,255,255) is 850 from hair "white" (240,240,235) and 3550 from "platinum
		/// blonde", so it returns "white". An empty palette returns "unknown".
		/// </summary>
		private static string FindClosestColorName(Color color, (string Name, int R, int G, int B)[] palette)
		{
			int r = Mathf.RoundToInt(color.r * 255f);
			int g = Mathf.RoundToInt(color.g * 255f);
			int b = Mathf.RoundToInt(color.b * 255f);

			string best = "unknown";
			double bestDist = double.MaxValue;
			foreach ((string name, int pr, int pg, int pb) in palette)
			{
				int dr = r - pr;
				int dg = g - pg;
				int db = b - pb;
				int dist = dr * dr + dg * dg + db * db;
				if (dist < bestDist)
				{
					bestDist = dist;
					best = name;
				}
			}

			return best;
		}

		/// <summary>
		/// Looks for a hairColor field, then a HairColor property, public or not, on the runtime
		/// type of the story object, so either form is read. Gray is used when neither yields a
		/// Color or the pawn has no story.
		/// </summary>
		private static Color GetHairColor(Pawn pawn)
		{
			if (pawn?.story == null)
			{
				return Color.gray;
			}

			Type type = pawn.story.GetType();

			FieldInfo field = type.GetField("hairColor", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
			if (field != null && field.GetValue(pawn.story) is Color color)
			{
				return color;
			}

			PropertyInfo prop = type.GetProperty("HairColor", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
			if (prop != null && prop.GetValue(pawn.story, null) is Color propColor)
			{
				return propColor;
			}

			return Color.gray;
		}

		/// <summary>
		/// Same lookup as GetHairColor for eye color, with a fixed fallback color.
		/// </summary>
		private static Color GetEyeColor(Pawn pawn)
		{
			if (pawn?.story == null)
			{
				return new Color(0.2f, 0.3f, 0.35f, 1f);
			}

			Type type = pawn.story.GetType();

			FieldInfo field = type.GetField("eyeColor", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
			if (field != null && field.GetValue(pawn.story) is Color color)
			{
				return color;
			}

			PropertyInfo prop = type.GetProperty("EyeColor", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
			if (prop != null && prop.GetValue(pawn.story, null) is Color propColor)
			{
				return propColor;
			}

			return new Color(0.2f, 0.3f, 0.35f, 1f);
		}

		/// <summary>
		/// A blank def name or one named "NoTattoo" counts as none, so any other def name in either
		/// slot makes this true.
		/// </summary>
		private static bool HasAnyTattoo(Pawn pawn)
		{
			if (pawn?.style == null)
			{
				return false;
			}

			string body = pawn.style.BodyTattoo?.defName;
			string face = pawn.style.FaceTattoo?.defName;
			return (!string.IsNullOrWhiteSpace(body) && body != "NoTattoo") ||
				   (!string.IsNullOrWhiteSpace(face) && face != "NoTattoo");
		}

		/// <summary>
		/// Turns the body type def name into a phrase; unknown and missing names both give "average
		/// build".
		/// </summary>
		private static string DescribeBodyType(string bodyDefName)
		{
			if (string.IsNullOrWhiteSpace(bodyDefName))
			{
				return "average build";
			}

			switch (bodyDefName)
			{
				case "Fat": return "heavy, overweight, round face";
				case "Hulk": return "very large and muscular, broad shoulders, thick neck";
				case "Thin": return "slim, lean, narrow shoulders";
				case "Male": return "average male build";
				case "Female": return "average female build";
				default: return "average build";
			}
		}

		/// <summary>
		/// Guesses length from words inside the hair def name, ignoring case. The long words are
		/// checked first, so a name containing both "short" and "bun" gives "long"; a name with
		/// none of the words gives "medium".
		/// </summary>
		private static string InferHairLength(string hairDefName)
		{
			if (string.IsNullOrWhiteSpace(hairDefName))
			{
				return "unknown";
			}

			string low = hairDefName.ToLowerInvariant();
			if (low.Contains("long") || low.Contains("ponytail") || low.Contains("braid") || low.Contains("bun"))
			{
				return "long";
			}
			if (low.Contains("short") || low.Contains("buzz") || low.Contains("shaved") || low.Contains("crew"))
			{
				return "short";
			}
			return "medium";
		}

		/// <summary>
		/// Identity for files, cache and saved prompts: the thing ID plus the short name, or "pawn"
		/// when unnamed. The pawn must not be null. Renaming a pawn changes the key, so its earlier
		/// files and prompts stop matching.
		/// </summary>
		private static string GetPawnKey(Pawn pawn)
		{
			return $"{pawn.thingIDNumber}_{pawn.Name?.ToStringShort ?? "pawn"}";
		}

		/// <summary>
		/// Folder under the game's save-data path; SaveCompressedAvatar creates it when writing an
		/// avatar.
		/// </summary>
		private static string GetStorageDirectory()
		{
			return Path.Combine(GenFilePaths.SaveDataFolderPath, "ArtAIColonistAvatars");
		}

		/// <summary>
		/// Active avatar file; archived versions sit beside it as key_vN.jpg.
		/// </summary>
		private static string GetAvatarPath(string pawnKey)
		{
			return Path.Combine(GetStorageDirectory(), pawnKey + ".jpg");
		}
	}
}
