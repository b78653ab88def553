/*
 * A diagnostic report taken one step per frame: the first Tick gathers the hero, the frame
 * window, the session snapshot, the native state, the trace and the party's bodies; the second
 * writes them as one JSON file in the reports directory. Status carries the progress text the
 * plugin shows, and Failure the error when writing failed. HashAssembly and HashFile give the
 * SHA-256 hex digests that the build checks and the startup log use.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using UnityEngine;

namespace Cyrorix.Silksong.Diagnostics
{
    internal sealed class ReportCapture : IDisposable
    {
        private readonly HeroController hero;
        private readonly string directory;
        private readonly object frames, session, native, trace;
        private readonly HeroController[] heroes;
        private object report;
        private int step;

        internal bool Finished { get; private set; }
        internal string Status { get; private set; } = "Capturando informe…";
        internal string Failure { get; private set; }
        internal string Path { get; private set; }

        internal ReportCapture(HeroController hero, string directory, object frames, object session,
            object native, object trace, HeroController[] heroes)
        {
            this.hero = hero ?? throw new ArgumentNullException(nameof(hero));
            this.directory = directory ?? throw new ArgumentNullException(nameof(directory));
            this.frames = frames; this.session = session; this.native = native; this.trace = trace;
            this.heroes = heroes ?? Array.Empty<HeroController>();
        }

        internal void Tick()
        {
            if (Finished) return;
            try
            {
                if (step++ == 0)
                {
                    report = new
                    {
                        utc = DateTime.UtcNow.ToString("O"),
                        game = Application.version,
                        scene = hero ? hero.gameObject.scene.name : null,
                        position = hero ? Describe(hero.transform.position) : null,
                        party = heroes.Where(h => h).Select(h => new { name = h.name, position = Describe(h.transform.position) }).ToArray(),
                        frames, session, native, trace
                    };
                    Status = "Capturando informe… datos reunidos";
                    return;
                }
                Directory.CreateDirectory(directory);
                Path = System.IO.Path.Combine(directory, "Cyrorix-report-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".json");
                File.WriteAllText(Path, JsonConvert.SerializeObject(report, Formatting.Indented,
                    new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, MaxDepth = 32 }));
                Status = "Informe guardado: " + Path;
            }
            catch (Exception e)
            {
                Failure = "No se pudo guardar el informe: " + e.GetBaseException().Message;
                Status = Failure;
            }
            if (step > 1 || Failure != null) { Finished = true; report = null; }
        }

        public void Dispose() { report = null; Finished = true; }

        private static string Describe(Vector3 v) => FormattableString.Invariant($"{v.x:0.###},{v.y:0.###},{v.z:0.###}");

        internal static string HashAssembly(Assembly assembly) =>
            assembly == null || string.IsNullOrEmpty(assembly.Location) ? "<unavailable>" : HashFile(assembly.Location);

        internal static string HashFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "<missing>";
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
    }
}
