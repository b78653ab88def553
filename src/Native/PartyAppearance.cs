/*
 * Recolours each current player's renderers by swapping their shared materials for per-player
 * clones. Cloth sprites get a clone switched to an embedded cloth shader plus a mask texture,
 * attack effects get their colour property multiplied toward the player's packed colour, and
 * rescue reveals scale the body's alpha. Register, RegisterRoot and the animation callbacks find
 * renderers under marked roots, record them as Bindings on a per-slot Actor, and flag which
 * embedded masks to load. Tick rotates discovery across slot indices modulo eight, drops bindings
 * whose ownership no longer matches, loads the shader once and loads at most one mask per frame.
 * Draw runs from camera pre-cull and lets each binding's NativeMaterials backend read, tint and
 * write its shared materials, while Restore, Retire and Reset put the originals back and destroy
 * the clones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

sealed class PartyAppearance : IDisposable
{
	/// <summary>
	/// Returns true when any keyword other than CAN_LERP_AMBIENT is present, and for body sprites
	/// BLACKTHREAD is ignored as well. For example, ["CAN_LERP_AMBIENT","BLACKTHREAD"] gives true
	/// when body is false and false when body is true. A null or empty list gives false.
	/// </summary>
	internal static bool RequiresNativeVariant(IReadOnlyList<string>? keywords, bool body = false)
	{
		if (keywords == null)
			return false;
		foreach (var keyword in keywords)
			if (keyword != "CAN_LERP_AMBIENT" && (!body || keyword != "BLACKTHREAD"))
				return true;
		return false;
	}
	/// <summary>
	/// Accessor for the sprite's materialKeywords list. Draw reads it to set NativeKeywords, and
	/// RecordGap reads it for trace text.
	/// </summary>
	static readonly FieldAccess.InstanceField<tk2dSprite, List<string>> SpriteKeywords =
		FieldAccess.Instance<tk2dSprite, List<string>>("materialKeywords");

	readonly LocalSession s;
	Shader? shader;
	/// <summary>
	/// attempted limits LoadShader to one try per Reset. ownsShader marks a shader that came from
	/// the bundle, so Reset or a failed load destroys it. installed tracks the Camera.onPreCull
	/// subscription.
	/// </summary>
	bool attempted, ownsShader, disposed, installed;

	/// <summary>
	/// Keeps PrepareClip from scanning the same clip twice. It stops accepting clips at 512
	/// entries.
	/// </summary>
	readonly HashSet<tk2dSpriteAnimationClip> preparedClips = new();
	/// <summary>
	/// Indexed by player slot index, with one Actor per live hero handle.
	/// </summary>
	readonly Actor[] actors = new Actor[8];
	readonly LiveClothMasks liveMasks = new();
	/// <summary>
	/// masks, maskFailed and requested share the index returned by ClothColor.Mask. requested tells
	/// Tick what to load, and maskFailed stops retries until Reset.
	/// </summary>
	readonly Texture2D?[] masks = new Texture2D?[27];
	readonly bool[] maskFailed = new bool[27];
	readonly bool[] requested = new bool[27];
	/// <summary>
	/// discovery is Tick's round-robin slot counter. lastPump keeps mask loading to once per frame,
	/// and lastDraw and lastMainDraw are BeforeCamera's per-frame guards.
	/// </summary>
	int discovery, lastPump = -1, lastDraw = -1, lastMainDraw = -1;
	float nextDiscovery;
	internal string LastError = "";

	internal PartyAppearance(LocalSession session) => s = session;

	/// <summary>
	/// Registers first so a slot with a live hero has an actor, and throws if none matches the
	/// handle. Disposing the previous lease runs EndReveal, which still finds it on the actor,
	/// clears it and restores body bindings before the new lease is attached.
	/// </summary>
	internal RevealLease BeginReveal(PlayerSlot p)
	{
		Register(p);
		var actor = actors[p.Index];
		if (actor == null || actor.Handle != p.Handle)
			throw new InvalidOperationException("Rescue appearance has no current body");
		actor.Reveal?.Dispose();
		return actor.Reveal = new(this, p);
	}
	/// <summary>
	/// Unlike BeginReveal, it returns null rather than throwing. It also does not displace a lease
	/// whose identity is still current, so an active reveal keeps running.
	/// </summary>
	internal RevealLease? BeginBlink(PlayerSlot p)
	{
		Register(p);
		var actor = actors[p.Index];
		if (actor == null || actor.Handle != p.Handle) return null;
		if (actor.Reveal?.Current == true) return null;
		actor.Reveal?.Dispose();
		return actor.Reveal = new(this, p);
	}
	/// <summary>
	/// Only the actor still holding this exact lease is affected, so disposing a replaced or
	/// retired lease does nothing. Restoring body bindings removes the alpha-scaled materials at
	/// once; the next Draw tints again without a reveal.
	/// </summary>
	void EndReveal(RevealLease lease)
	{
		foreach (var actor in actors)
		{
			if (actor == null || actor.Reveal != lease) continue;
			actor.Reveal = null;
			foreach (var binding in actor.Bindings)
				if (binding.Body) Restore(binding);
		}
	}
	/// <summary>
	/// Tick and Draw use this to keep drawing while tinting is turned off but a reveal is still
	/// showing.
	/// </summary>
	bool Revealing()
	{
		foreach (var actor in actors)
			if (actor?.Reveal?.Current == true) return true;
		return false;
	}
	/// <summary>
	/// Scales only alpha, with opacity clamped to 0..1. For example, alpha 0.8 with opacity 0.5
	/// gives 0.4, and with opacity 1.5 it stays 0.8.
	/// </summary>
	internal static Color RevealColor(Color native, float opacity)
	{
		return new(native.r, native.g, native.b,
			native.a * Mathf.Clamp01(opacity));
	}
	/// <summary>
	/// Runs after the tint step for every slot. It only acts on body bindings whose source has
	/// _Color. If tinting already produced a clone, it rewrites that clone's alpha. If the result
	/// is still the source, full opacity passes through unchanged; otherwise a separate rescue
	/// clone (mask -3) is made so the shared source material is never written.
	/// </summary>
	Material? ApplyReveal(Actor actor, Binding binding, MaterialState slot,
		Material? source, Material? result)
	{
		if (!binding.Body || source == null || result == null ||
			!source.HasProperty("_Color")) return result;
		// With no current lease, opacity is 1, which leaves a tinted clone's alpha equal to the
		// source's.
		var opacity = actor.Reveal?.Current == true
			? actor.Reveal.Opacity : 1f;
		if (source == result)
		{
			if (opacity >= 1f) return result;
			if (!Native(source))
			{
				slot.State = "rescue shader unavailable";
				return result;
			}
			// Rescue clones are keyed by source and its current shader. They share the
			// 256-material budget with cloth and attack clones.
			OwnedMaterial? clone = null;
			foreach (var owned in actor.Materials)
				if (owned.Mask == -3 && owned.Source == source &&
					owned.SourceShader == source.shader)
				{
					clone = owned;
					break;
				}
			if (clone == null)
			{
				if (actor.Materials.Count >= 256)
				{
					slot.State = "material budget";
					return result;
				}
				clone = new()
				{
					Source = source, SourceShader = source.shader, Mask = -3,
					Material = new Material(source)
					{
						name = "Cyrorix.Rescue · " + source.name,
						hideFlags = HideFlags.HideAndDontSave
					}
				};
				actor.Materials.Add(clone);
			}
			result = clone.Material;
			// Recopied on every call so changes to the source carry over before alpha is
			// rewritten.
			result.CopyPropertiesFromMaterial(source);
			slot.State = "rescue reveal";
		}
		// _Color is read from the source, not the result, so a second call in one frame does not
		// scale alpha twice. Apply recopies a cloth clone only when the frame, colour or strength
		// changes.
		result.SetColor("_Color", RevealColor(source.GetColor("_Color"),
			opacity));
		return result;
	}

	/// <summary>
	/// A new handle in this slot retires the old actor first, which restores its renderers and
	/// destroys its clones. When the player is tinted and not in original cloth, mask indices 0 to
	/// 3 are always requested. It then runs root registration on the hero object.
	/// </summary>
	internal void Register(PlayerSlot player)
	{
		if (disposed || player.Hero == null || !player.Hero) return;
		var actor = actors[player.Index];
		if (actor == null || actor.Handle != player.Handle)
		{
			Retire(player);
			// Attach this handle before discovering the body under it.
			actor = new() { Handle = player.Handle };
			actors[player.Index] = actor;
		}
		if (s.Settings.TintPlayers.Value && !s.Settings.OriginalCloth(player.Index))
			for (var index = 0; index < 4; index++) requested[index] = true;
		RegisterRoot(player, player.Hero.gameObject);
	}

	/// <summary>
	/// A root belongs to at most one actor, so other actors detach it (restoring its bindings)
	/// first. New roots are capped at 512 per actor and are added to DiscoveryRoots for Tick's
	/// rotation. Only the hero root is throttled, to one rediscovery per 0.7 s of unscaled time;
	/// other roots are rediscovered on every call.
	/// </summary>
	internal void RegisterRoot(PlayerSlot player, GameObject root)
	{
		if (disposed || !root || !s.IsCurrent(player)) return;
		var actor = actors[player.Index];
		if (actor == null || actor.Handle != player.Handle)
		{
			Register(player);
			actor = actors[player.Index];
		}
		if (actor == null || actor.Handle != player.Handle) return;
		foreach (var other in actors)
			if (other != null && other != actor && other.Roots.Contains(root))
				Detach(other, root);
		if (!actor.Roots.Contains(root) && actor.Roots.Count >= 512)
		{
			LastError = "Tela: límite de efectos personales.";
			return;
		}
		var added = actor.Roots.Add(root);
		var anchor = root == player.Hero.gameObject;
		if (added) actor.DiscoveryRoots.Add(root);
		if (!added && anchor && Time.unscaledTime < actor.NextDiscovery)
			return;
		if (anchor) actor.NextDiscovery = Time.unscaledTime + .7f;
		Discover(actor, root, player);
	}

	/// <summary>
	/// visuals counts tk2d sprites, plus SpriteRenderers when the root's marker is a body visual. A
	/// count of 1 marks the only visual as a body frame. For example, a body-visual marker with one
	/// SpriteRenderer and no tk2d sprite gives visuals 1, so that renderer is bound as an event
	/// body. The first loop binds tk2d sprites. The second binds other renderers: every
	/// SpriteRenderer, and non-sprite renderers only when they belong to an attack.
	/// </summary>
	void Discover(Actor actor, GameObject root, PlayerSlot player)
	{
		var clothed = s.Settings.TintPlayers.Value &&
			!s.Settings.OriginalCloth(player.Index);
		// Body is true only for the hero's own tk2dSprite component; every other match can only
		// become an event body.
		var sprite = player.Hero.GetComponent<tk2dSprite>();
		var sprites = root.GetComponentsInChildren<tk2dBaseSprite>(true);
		var renderers = root.GetComponentsInChildren<Renderer>(true);
		var marker = root.GetComponent<ActorMarker>();
		var visuals = sprites.Length;
		if (marker != null && marker.IsBodyVisual)
			foreach (var renderer in renderers)
				if (renderer is SpriteRenderer) visuals++;
		foreach (var item in sprites)
		{
			if (item == null) continue;
			var renderer = item.GetComponent<Renderer>();
			if (renderer == null) continue;
			var body = sprite == item;
			var binding = Add(actor, renderer, item, body, marker != null &&
				IsBodyFrame(marker, renderer, item, visuals == 1));
			// The adaptive flag, which allows generated masks, is set only for cloth-eligible body
			// or event-body renderers.
			QueueMask(renderer, item, clothed && (body || binding?.EventBody == true));
		}
		foreach (var renderer in renderers)
		{
			if (renderer == null) continue;
			if (renderer.GetComponent<tk2dBaseSprite>() != null) continue;
			var owner = renderer.GetComponentInParent<ActorMarker>();
			if (renderer is not SpriteRenderer && (owner == null ||
				!AttackVisual(renderer, owner)))
				continue;
			var body = renderer is SpriteRenderer && marker != null &&
				marker.IsBodyVisual && (visuals == 1 ||
				renderer.gameObject == root);
			var binding = Add(actor, renderer, null, false, body);
			QueueMask(renderer, null, clothed && binding?.EventBody == true);
		}
	}

	/// <summary>
	/// Matches by collection name. A missing or destroyed collection returns false.
	/// </summary>
	static bool CharacterCollection(tk2dSpriteCollectionData? collection) =>
		collection && (collection.name == "Knight" || collection.name ==
			"Player Prefab" || collection.name.StartsWith("Hornet",
				StringComparison.Ordinal));
	/// <summary>
	/// A body-visual marker's frame counts as a body frame when it is the only visual, sits on the
	/// marker's own object, or comes from a character collection. A body marker's frame counts only
	/// when it comes from a character collection.
	/// </summary>
	static bool IsBodyFrame(ActorMarker owner, Renderer renderer,
		tk2dBaseSprite sprite, bool singleVisual) =>
		owner.IsBodyVisual && (singleVisual ||
			renderer.gameObject == owner.gameObject ||
			CharacterCollection(sprite.Collection)) ||
		owner.IsBody && CharacterCollection(sprite.Collection);

	/// <summary>
	/// Only native sprite shaders with an atlas are considered. A reviewed mask index sets its
	/// requested flag for Tick. Otherwise, an adaptive request on an active renderer with a
	/// Texture2D atlas asks the live mask generator to start building one. The collection label
	/// falls back to "Texture2D" when there is no tk2d collection.
	/// </summary>
	void QueueMask(Renderer renderer, tk2dBaseSprite? sprite,
		bool adaptive = false)
	{
		if (!s.Settings.TintPlayers.Value) return;
		var source = renderer.sharedMaterial;
		if (!source || !Native(source)) return;
		var atlas = Atlas(renderer, source);
		if (!atlas) return;
		var collection = sprite && sprite.Collection ? sprite.Collection.name : "Texture2D";
		var name = SpriteName(renderer, sprite);
		var index = ClothColor.Mask(collection, atlas.name, atlas.width,
			atlas.height, name, source.name);
		if (index >= 0)
		{
			requested[index] = true;
			return;
		}
		if (adaptive && renderer.gameObject.activeInHierarchy &&
			atlas is Texture2D texture)
			liveMasks.Request(texture, out _);
	}

	/// <summary>
	/// Requests masks ahead of time for up to the first 120 frames of a clip, so they can load
	/// before those frames appear. Each clip is scanned once, and the cache stops growing at 512
	/// clips. The uint cast rejects negative sprite ids along with ones that are too large.
	/// materialInst is preferred over material.
	/// </summary>
	void PrepareClip(tk2dSpriteAnimationClip? clip)
	{
		if (clip?.frames == null || preparedClips.Count >= 512 || !preparedClips.Add(clip)) return;
		for (var index = 0; index < Math.Min(clip.frames.Length, 120); index++)
		{
			var frame = clip.frames[index];
			var collection = frame?.spriteCollection;
			if (!collection || collection.spriteDefinitions == null ||
				(uint)frame!.spriteId >= collection.spriteDefinitions.Length ||
				collection.spriteDefinitions[frame.spriteId] is not { } sprite)
				continue;
			var source = sprite.materialInst ? sprite.materialInst : sprite.material;
			if (!source || !Native(source)) continue;
			var atlas = source.mainTexture;
			if (!atlas) continue;
			var mask = ClothColor.Mask(collection.name, atlas.name, atlas.width,
				atlas.height, sprite.name, source.name);
			if (mask < 0) continue;
			requested[mask] = true;
		}
	}

	/// <summary>
	/// Ignores sprites whose nearest marker belongs to another slot or handle. Registers the
	/// marker's root if it is new, then binds the renderer. Clip frames are prefetched only when
	/// the binding is a body or event body that will be clothed.
	/// </summary>
	internal void AnimationStarted(PlayerSlot p, tk2dBaseSprite sprite,
		tk2dSpriteAnimationClip? clip = null)
	{
		if (disposed || !s.IsCurrent(p) || !sprite) return;
		var actor = actors[p.Index];
		if (actor == null || actor.Handle != p.Handle)
		{
			Register(p);
			actor = actors[p.Index];
		}
		if (actor == null) return;
		var marker = sprite.GetComponentInParent<ActorMarker>();
		if (marker == null || marker.Slot != p || marker.Handle != p.Handle)
			return;
		var root = marker.gameObject;
		if (!actor.Roots.Contains(root)) RegisterRoot(p, root);
		var renderer = sprite.GetComponent<Renderer>();
		if (!renderer)
			return;
		var binding = Add(actor, renderer, sprite, sprite == p.Hero.GetComponent<tk2dSprite>(),
			IsBodyFrame(marker, renderer, sprite, false));
		var clothed = binding != null && (binding.Body || binding.EventBody) &&
			s.Settings.TintPlayers.Value && !s.Settings.OriginalCloth(p.Index);
		QueueMask(renderer, sprite, clothed);
		if (clothed) PrepareClip(clip);
	}

	/// <summary>
	/// When the sprite is already bound, only its mask is queued again for the new frame.
	/// TintPlayers is not checked here because QueueMask returns at once when tinting is off.
	/// Unbound sprites, or an actor that no longer matches, fall back to AnimationStarted.
	/// </summary>
	internal void FrameChanged(PlayerSlot p, tk2dBaseSprite sprite)
	{
		if (disposed || !s.IsCurrent(p) || !sprite) return;
		var actor = actors[p.Index];
		if (actor == null || actor.Handle != p.Handle)
		{
			AnimationStarted(p, sprite, null);
			return;
		}
		foreach (var binding in actor.Bindings)
			if (binding.Sprite == sprite)
			{
				var clothed = (binding.Body || binding.EventBody) &&
					!s.Settings.OriginalCloth(p.Index);
				QueueMask(binding.Renderer, sprite, clothed);
				return;
			}
		AnimationStarted(p, sprite, null);
	}

	/// <summary>
	/// Binds only renderers whose nearest marker carries this actor's handle. An existing binding
	/// is re-pointed in place. A previous EventBody survives only if the owner is unchanged and is
	/// a body visual, and an attack result always clears it. New bindings are capped at 1024, and
	/// each gets its own NativeMaterials backend.
	/// </summary>
	Binding? Add(Actor actor, Renderer renderer, tk2dBaseSprite? sprite, bool body, bool eventBody)
	{
		var owner = renderer.GetComponentInParent<ActorMarker>();
		if (owner == null || owner.Handle != actor.Handle) return null;
		var attack = !body && AttackVisual(renderer, owner);
		foreach (var item in actor.Bindings)
			if (item.Renderer == renderer)
			{
				var itemBody = item.Owner == owner;
				item.Root = owner.gameObject; item.Owner = owner;
				item.Sprite = sprite; item.Body = body;
				item.EventBody = !attack && (eventBody || (itemBody && owner.IsBodyVisual && item.EventBody));
				item.Attack = attack;
				return item;
			}
		if (actor.Bindings.Count >= 1024) return null;
		var binding = new Binding { Root = owner.gameObject, Owner = owner, Renderer = renderer,
			Sprite = sprite, Body = body, EventBody = !attack && eventBody, Attack = attack };
		binding.Materials = new(new NativeMaterials(this, actor, binding));
		actor.Bindings.Add(binding);
		return binding;
	}

	/// <summary>
	/// Walks from the renderer itself up to, but not including, the marker, looking for
	/// DamageEnemies or NailAttackBase. Failing that, a marker that is neither body nor body visual
	/// counts as an attack when any descendant, active or not, has either component.
	/// </summary>
	static bool AttackVisual(Renderer renderer, ActorMarker marker)
	{
		for (var transform = renderer.transform; transform &&
			transform != marker.transform; transform = transform.parent)
			if (transform.GetComponent<DamageEnemies>() != null ||
				transform.GetComponent<NailAttackBase>() != null)
				return true;
		return !marker.IsBody && !marker.IsBodyVisual && (marker.GetComponentInChildren<DamageEnemies>(true) != null ||
			marker.GetComponentInChildren<NailAttackBase>(true) != null);
	}

	/// <summary>
	/// Requires the renderer, root and owner to be alive, both the owner and its slot to carry this
	/// actor's handle, and the renderer to still be under the root. Tick, Draw and
	/// NativeMaterials.Current all depend on this check.
	/// </summary>
	static bool Owned(Binding binding, Actor actor) =>
		binding.Renderer && binding.Root && binding.Owner && binding.Owner.Handle == actor.Handle &&
		binding.Owner.Slot != null && binding.Owner.Slot.Handle == actor.Handle &&
		binding.Renderer.transform.IsChildOf(binding.Root.transform);

	internal void DetachRoot(GameObject root)
	{
		foreach (var actor in actors) if (actor != null) Detach(actor, root);
	}

	/// <summary>
	/// Restoring before removing ensures no renderer is left holding a clone that Prune is about to
	/// destroy. The loop runs in reverse so RemoveAt does not skip entries.
	/// </summary>
	static void Detach(Actor actor, GameObject root)
	{
		if (!actor.Roots.Remove(root)) return;
		actor.DiscoveryRoots.Remove(root);
		for (var index = actor.Bindings.Count - 1; index >= 0; index--)
			if (actor.Bindings[index].Root == root)
			{
				Restore(actor.Bindings[index]);
				actor.Bindings.RemoveAt(index);
			}
		Prune(actor);
	}

	// Destroy owned materials only after no surviving binding still applies them.
	static void Prune(Actor actor)
	{
		// The actor's reusable set is cleared both before and after use, so it holds no material
		// references between calls.
		var used = actor.UsedMaterials;
		used.Clear();
		foreach (var binding in actor.Bindings)
			binding.Materials.AppliedTo(used);
		for (var index = actor.Materials.Count - 1; index >= 0; index--)
		{
			var owned = actor.Materials[index];
			if (used.Contains(owned.Material!))
				continue;
			if (owned.Material) UnityEngine.Object.Destroy(owned.Material!);
			actor.Materials.RemoveAt(index);
		}
		used.Clear();
	}

	/// <summary>
	/// Only these two sprite shader names, with _MainTex present, are treated as cloth-tintable;
	/// other shaders are handled only on the attack path.
	/// </summary>
	static bool Native(Material material) => material.shader is { } shader &&
		(shader.name == "Sprites/Default-ColorFlash" || shader.name ==
			"Sprites/Default") && material.HasProperty("_MainTex");

	/// <summary>
	/// Attempted once per Reset. The platform name picks which embedded asset bundle to load. Any
	/// failure sets LastError and leaves shader null, so Apply reports "cloth shader unavailable"
	/// until Reset clears attempted.
	/// </summary>
	void LoadShader()
	{
		if (attempted) return;
		attempted = true;
		AssetBundle? bundle = null;
		try
		{
			var platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows"
				: RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux"
				: RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "mac" : "";
			if (platform.Length == 0)
				throw new NotSupportedException("Plataforma sin shader de tela.");
			using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
				"SilksongCyrorix.Cloth." + platform) ??
				throw new FileNotFoundException("Falta el shader de tela.");
			var data = new byte[stream.Length];
			// Stream.Read may return fewer bytes than requested, so reading loops until the buffer
			// is full. A zero read before then means the resource is truncated.
			for (var alreadyRead = 0; alreadyRead < data.Length;)
			{
				var read = stream.Read(data, alreadyRead, data.Length - alreadyRead);
				if (read == 0) throw new EndOfStreamException();
				alreadyRead += read;
			}
			bundle = AssetBundle.LoadFromMemory(data);
			if (!bundle) throw new InvalidDataException(
				"No se pudo cargar el shader de tela.");
			foreach (var loaded in bundle.LoadAllAssets<Shader>())
				if (loaded && loaded.name == "Cyrorix/SilkCloth")
				{
					shader = loaded;
					ownsShader = true;
					break;
				}
			// The shader must be found and supported by the current GPU, and it must expose every
			// property that Properties and the tint code set.
			if (!shader || !shader.isSupported)
				throw new NotSupportedException(
					"El dispositivo gráfico no admite el shader de tela.");
			foreach (var name in new[] { "_FlashAmount", "_FlashColor",
				"_CloakMaskTex", "_TargetHue", "_TargetSat", "_TargetVal",
				"_Strength" })
				if (shader.FindPropertyIndex(name) < 0)
					throw new InvalidDataException(
						"Contrato del shader de tela incompleto: " + name);
			shader.hideFlags = HideFlags.HideAndDontSave;
		}
		catch (Exception e)
		{
			LastError = "Tela: " + e.GetBaseException().Message;
			if (ownsShader && shader) UnityEngine.Object.Destroy(shader);
			shader = null; ownsShader = false;
			return;
		}
		finally
		{
			// Unload(false) frees the bundle but keeps the loaded shader alive. It runs on both
			// the success and failure paths.
			if (bundle) bundle.Unload(false);
		}
	}

	/// <summary>
	/// Subscribes to Camera.onPreCull once, until Reset. It then runs a discovery step, restores
	/// everything when tinting is off and no reveal is showing, and otherwise loads the shader and
	/// at most one mask per frame.
	/// </summary>
	internal void Tick()
	{
		if (disposed) return;
		if (!installed)
		{
			Camera.onPreCull += BeforeCamera;
			installed = true;
		}
		// Discovery is deliberately independent of the tint preference.  Original
		// mode must still materialize and bound-check earlier tint bindings, so a
		// mid-level preference change never leaves uncontrolled renderers behind.
		if (Time.unscaledTime >= nextDiscovery)
		{
			// One slot every 0.1 s, so a full pass over the eight indices takes about 0.8 s.
			nextDiscovery = Time.unscaledTime + .10f;
			var player = s.Slots[discovery++ % 8];
			if (s.IsCurrent(player) && player.Hero)
			{
				Register(player);
				if (actors[player.Index] is { } discovered)
				{
					// Reverse iteration lets RemoveAt drop bindings whose ownership changed, after
					// their materials are restored.
					for (var index = discovered.Bindings.Count - 1; index >= 0; index--)
						if (!Owned(discovered.Bindings[index], discovered))
						{
							Restore(discovered.Bindings[index]);
							discovered.Bindings.RemoveAt(index);
						}
					// Unity's overloaded bool treats destroyed roots as false, so this purges them
					// from both collections.
					discovered.Roots.RemoveWhere(r => !r);
					discovered.DiscoveryRoots.RemoveAll(r => !r);
					if (discovered.DiscoveryRoots.Count > 1)
					{
						// Taking the modulo tolerates a list that shrank. For example, with 3
						// roots and DiscoveryRoot 5, index is 2 and the next value is 0. The hero
						// root is skipped because RegisterRoot already rediscovers it on its own
						// throttle.
						var index = discovered.DiscoveryRoot % discovered.DiscoveryRoots.Count;
						discovered.DiscoveryRoot = (index + 1) %
							discovered.DiscoveryRoots.Count;
						var root = discovered.DiscoveryRoots[index];
						if (root != player.Hero.gameObject && root.activeInHierarchy)
							Discover(discovered, root, player);
					}
					Prune(discovered);
				}
			}
		}
		if (!s.Settings.TintPlayers.Value)
		{
			if (!Revealing()) RestoreAll();
			return;
		}
		LoadShader();
		// lastPump keeps the mask load to once per frame even if Tick is called more often.
		if (!shader || lastPump == Time.frameCount) return;
		lastPump = Time.frameCount;
		liveMasks.Tick(Time.unscaledTime);
		var maskIndex = -1;
		// Picks the lowest-index mask that is requested, not yet loaded, and not marked failed.
		for (var i = 0; i < requested.Length; i++)
			if (requested[i] && !masks[i] && !maskFailed[i]) { maskIndex = i; break; }
		if (maskIndex < 0) return;
		Texture2D? mask = null;
		try
		{
			using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
				"SilksongCyrorix.Cloth.Mask" + maskIndex.ToString()) ??
				throw new FileNotFoundException("Falta una máscara de tela.");
			var data = ClothMaskData.Read(stream);
			// Uses BC4 blocks directly when the data is BC4 and the GPU supports it; otherwise it
			// expands the data to R8. It throws if neither format works.
			var bc4 = data.IsBc4 && SystemInfo.SupportsTextureFormat(TextureFormat.BC4);
			if (!bc4 && !SystemInfo.SupportsTextureFormat(TextureFormat.R8))
				throw new NotSupportedException(
					"El dispositivo no admite las máscaras de tela.");
			// A linear texture without mipmaps; clamp wrapping keeps sampling inside the mask.
			mask = new(data.Width, data.Height,
				bc4 ? TextureFormat.BC4 : TextureFormat.R8, false, true)
			{
				name = "Cyrorix.Cloth.Mask" + maskIndex.ToString(),
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp,
				hideFlags = HideFlags.HideAndDontSave
			};
			mask.LoadRawTextureData(bc4 ? data.Blocks : data.Expand());
			// Passing true to Apply releases the CPU-side copy, so the texture can no longer be
			// read from script.
			mask.Apply(false, true);
			masks[maskIndex] = mask;
			// Cleared after storing so the finally block does not destroy the mask it just kept.
			mask = null;
		}
		catch (Exception e)
		{
			// Marking the failure stops Tick from retrying this mask every frame. Apply reports
			// "mask failed" for it.
			maskFailed[maskIndex] = true;
			LastError = "Tela: " + e.GetBaseException().Message;
		}
		finally
		{
			if (mask) UnityEngine.Object.Destroy(mask);
		}
	}

	// Draw once per frame from camera culling; the main camera gets its own pass.
	void BeforeCamera(Camera camera)
	{
		if (!camera || !s.Bound) return;
		var frame = Time.frameCount;
		var main = GameCameras.SilentInstance is { } cameras && cameras &&
			camera == cameras.mainCamera;
		if ((main ? lastMainDraw : lastDraw) == frame) return;
		lastDraw = frame;
		if (main) lastMainDraw = frame;
		Draw();
	}

	/// <summary>
	/// Stale actors are retired. Each live binding receives the player's cloth colour, converted
	/// from 0–255 bytes into intent, and its strength. Native-preference bindings are processed
	/// even when hidden, while other disabled or inactive renderers are skipped.
	/// </summary>
	internal void Draw()
	{
		if (disposed || !s.Bound) return;
		if (!s.Settings.TintPlayers.Value && !Revealing())
		{
			RestoreAll();
			return;
		}
		foreach (var player in s.Slots)
			if (actors[player.Index] is var actor && actor != null)
			{
				if (!s.IsCurrent(player) || actor.Handle != player.Handle)
				{
					Retire(player);
					continue;
				}
				var native = s.Settings.ColorValue(player.Index, true);
				var intent = new ClothColor(native.R / 255f, native.G / 255f, native.B / 255f);
				var strength = s.Settings.ClothStrength(player.Index);
				foreach (var binding in actor.Bindings)
				{
					// Never write through a retained binding once its owner
					// has been rebound to another hero instance.
					if (!Owned(binding, actor))
					{
						Restore(binding);
						binding.State = "ownership changed";
						continue;
					}
					binding.NativePreference = !s.Settings.TintPlayers.Value ||
						s.Settings.OriginalCloth(player.Index) || strength <= 0;
					if (!binding.NativePreference &&
						(!binding.Renderer.enabled ||
							!binding.Renderer.gameObject.activeInHierarchy))
						continue;
					// Non-attack tk2dSprites whose keywords need a native variant keep their own
					// material. Body and event bodies also tolerate BLACKTHREAD.
					binding.NativeKeywords = !binding.Attack &&
						binding.Sprite is tk2dSprite tk2d && tk2d &&
						tk2d.HasKeywordsDefined && RequiresNativeVariant(
							SpriteKeywords.Get(tk2d),
							binding.Body || binding.EventBody);
					binding.Color = native.Packed;
					binding.Intent = intent;
					binding.Strength = strength;
					try
					{
						binding.State = binding.Materials.Draw() ?
							"tracked" : "material state changed";
						// Slots only ever grows, so the loop is limited by MaterialCount, which
						// holds the renderer's latest material count.
						for (var index = 0; index < Math.Min(binding.Slots.Count, binding.MaterialCount); index++)
							RecordGap(actor, binding, binding.Slots[index],
								index);
					}
					catch (Exception e)
					{
						LastError = "Tela P" + (player.Index + 1).ToString() +
							": " + e.GetBaseException().Message;
						binding.State = "error";
					}
				}
			}
	}

	/// <summary>
	/// Checks run in this order: a missing material, then a non-native shader (unless it is an
	/// attack), then the attack path, then a reviewed mask, then a generated mask for body frames,
	/// and otherwise no change. slot.Mask records the result: -1 none, -2 attack, -4 generated, or
	/// the reviewed index. Clones are keyed by source, atlas, shader and mask, so one material
	/// drawn with two atlases gets two clones.
	/// </summary>
	Material? Apply(Actor actor, Binding binding, MaterialState slot, Material? source,
		int color, ClothColor intent, float strength)
	{
		if (!source) { slot.State = "missing material"; return source; }
		if (!binding.Attack && !Native(source)) { slot.State = "unhandled shader"; return source; }
		var atlas = Atlas(binding.Renderer, source);
		var collection = binding.Sprite && binding.Sprite.Collection ? binding.Sprite.Collection.name : "Texture2D";
		var spriteName = SpriteName(binding.Renderer, binding.Sprite);
		if (binding.Attack)
		{
			slot.Mask = -2;
			return ApplyAttack(actor, slot, source, atlas, color, strength);
		}
		var mask = atlas ? ClothColor.Mask(collection, atlas.name, atlas.width, atlas.height, spriteName, source.name) : -1;
		slot.Mask = mask;
		// slot.Mask is already set at this point, so diagnostics show the matched mask even when
		// the shader failed to load.
		if (!shader) { slot.State = "cloth shader unavailable"; return source; }
		Texture2D planeA;
		if (mask >= 0)
		{
			requested[mask] = true;
			planeA = masks[mask]!;
			// While the mask loads, the source is returned unchanged; Tick loads the mask in a
			// later frame and a later Draw picks it up.
			if (!planeA) { slot.State = maskFailed[mask] ? "mask failed" : "loading mask"; return source; }
		}
		else if ((binding.Body || binding.EventBody) && atlas is Texture2D liveBase && liveBase)
		{
			planeA = liveMasks.Request(liveBase, out var pending);
			if (!planeA) { slot.State = pending; return source; }
			mask = -4;
			slot.Mask = mask;
		}
		else { slot.State = "no reviewed mask"; return source; }
		OwnedMaterial? clone = null;
		foreach (var owned in actor.Materials)
			if (owned.Source == source && owned.SourceAtlas == atlas &&
				owned.SourceShader == source.shader && owned.Mask == mask)
			{
				clone = owned;
				break;
			}
		if (clone == null)
		{
			if (actor.Materials.Count >= 256) { slot.State = "material budget"; LastError = "Tela: límite de materiales personales."; return source; }
			clone = new()
			{
				Source = source, SourceAtlas = atlas, SourceShader = source.shader, Mask = mask,
				Material = new Material(source) { name = "Cyrorix.Cloth · " + source.name, hideFlags = HideFlags.HideAndDontSave }
			};
			actor.Materials.Add(clone);
		}
		// Refreshes at most once per frame unless colour or strength changes. It copies the source
		// properties, then swaps the shader, then sets the mask, strength and HSV target.
		if (clone.Frame != Time.frameCount || clone.Color != color || clone.Strength != strength)
		{
			clone.Material!.CopyPropertiesFromMaterial(source);
			clone.Material.shader = shader;
			clone.Material.SetTexture(Properties.Mask, planeA);
			clone.Material.SetFloat(Properties.Strength, strength);
			SetColor(clone.Material, intent);
			clone.Frame = Time.frameCount; clone.Color = color; clone.Strength = strength;
		}
		slot.State = mask == -4 ? "tinted with generated mask" : "tinted";
		return clone.Material;
	}

	Material? ApplyAttack(Actor actor, MaterialState slot, Material source,
		Texture? atlas,
		int color, float strength)
	{
		// Prefers _Color over _TintColor. A source with neither is left as is.
		var colorName = AttackProperty(source.HasProperty("_Color"),
			source.HasProperty("_TintColor"));
		if (colorName == null) { slot.State = "attack shader unavailable"; return source; }
		OwnedMaterial? clone = null;
		foreach (var owned in actor.Materials)
			if (owned.Mask == -2 && owned.Source == source &&
				owned.SourceAtlas == atlas &&
				owned.SourceShader == source.shader)
			{
				clone = owned;
				break;
			}
		if (clone == null)
		{
			if (actor.Materials.Count >= 256) { slot.State = "material budget"; return source; }
			clone = new()
			{
				Source = source, SourceAtlas = atlas,
				SourceShader = source.shader, Mask = -2,
				Material = new Material(source)
				{
					name = "Cyrorix.Attack · " + source.name,
					hideFlags = HideFlags.HideAndDontSave
				}
			};
			actor.Materials.Add(clone);
		}
		if (clone.Frame != Time.frameCount || clone.Color != color || clone.Strength != strength)
		{
			clone.Material!.CopyPropertiesFromMaterial(source);
			// The base colour is read from the source on every refresh, so repeated refreshes
			// never compound the tint.
			var result = AttackColor(source.GetColor(colorName), color, strength);
			clone.Material.SetColor(colorName, result);
			clone.Frame = Time.frameCount; clone.Color = color; clone.Strength = strength;
		}
		slot.State = "attack tinted";
		return clone.Material;
	}

	internal static string? AttackProperty(bool color, bool tintColor) =>
		color ? "_Color" : tintColor ? "_TintColor" : null;

	/// <summary>
	/// Uses the tk2d sprite's current definition name, or the SpriteRenderer's sprite name, and
	/// returns null when neither is available.
	/// </summary>
	static string? SpriteName(Renderer renderer, tk2dBaseSprite? sprite)
	{
		if (!sprite)
			return renderer is SpriteRenderer trial && trial.sprite ?
				trial.sprite!.name : null;
		return sprite!.GetCurrentSpriteDef()?.name;
	}

	/// <summary>
	/// The listed states count as healthy and clear the last recorded gap. Other states are
	/// recorded only when the state or sprite changes. Keys have the form
	/// collection/sprite/materialN/shader, capped at 128 per actor. Existing keys still update; a
	/// new key past the cap sets GapsTruncated, which also silences tracing. Trace entries are
	/// written only for body or event bodies, and only when the state for that key changed.
	/// </summary>
	void RecordGap(Actor actor, Binding binding, MaterialState slot, int index)
	{
		if (slot.State is "tinted" or "tinted with generated mask" or "attack tinted" or "rescue reveal" or "loading mask" or "waiting for cloak mask" or "native preference") { slot.LastGap = ""; slot.LastGapSprite = null; return; }
		var sprite = SpriteName(binding.Renderer, binding.Sprite);
		if (slot.LastGap == slot.State && slot.LastGapSprite == sprite) return;
		slot.LastGap = slot.State;
		slot.LastGapSprite = sprite;
		var material = slot.Source;
		var atlas = material ? Atlas(binding.Renderer, material) : null;
		var key = (binding.Sprite && binding.Sprite.Collection ? binding.Sprite.Collection.name : "Texture2D") + "/" + sprite + "/material" + index + "/" + (material && material.shader ? material.shader.name : "");
		actor.Gaps.TryGetValue(key, out var previous);
		if (actor.Gaps.Count < 128 || previous != null) actor.Gaps[key] = slot.State;
		else actor.GapsTruncated = true;
		if (previous == slot.State || actor.GapsTruncated ||
			(!binding.Body && !binding.EventBody) || s.Trace?.Enabled != true)
			return;
		var size = atlas ? $"{atlas.name} {atlas.width}x{atlas.height}" : "?";
		s.Trace!.RecordLimited("appearance-gap", actor.Handle.Slot + 1, key,
			slot.State + " sprite=" + key + " texture=" + size +
			" object=" + binding.Renderer.name + (binding.NativeKeywords &&
				binding.Sprite is tk2dSprite keyed
				? " keywords=" + string.Join(",", SpriteKeywords.Get(
					keyed) ?? new List<string>())
				: ""));
	}

	/// <summary>
	/// Multiplies each RGB channel toward the packed colour and keeps the source alpha; the top
	/// byte of packed is ignored. For example, packed 0xFF8000 at strength 0.5 gives multipliers
	/// (1, 0.75, 0.5), so (0.8, 0.8, 0.8, 1) becomes (0.8, 0.6, 0.4, 1). NaN or infinite strength
	/// counts as 0, which leaves the colour unchanged.
	/// </summary>
	internal static Color AttackColor(Color native, int packed, float strength)
	{
		var amount = float.IsNaN(strength) || float.IsInfinity(strength) ?
			0f : Mathf.Clamp01(strength);
		var tint = new Color((packed >> 16 & 255) / 255f,
			(packed >> 8 & 255) / 255f, (packed & 255) / 255f, 1f);
		return new(native.r * Mathf.Lerp(1f, tint.r, amount), native.g *
			Mathf.Lerp(1f, tint.g, amount), native.b * Mathf.Lerp(1f, tint.b, amount), native.a);
	}

	static void SetColor(Material material, ClothColor color)
	{
		material.SetFloat(Properties.Hue, color.Hue);
		material.SetFloat(Properties.Saturation, color.Saturation);
		material.SetFloat(Properties.Value, color.Value);
	}

	/// <summary>
	/// A SpriteRenderer's sprite texture takes precedence over the material's main texture. The
	/// result is null when neither exists.
	/// </summary>
	static Texture? Atlas(Renderer renderer, Material source)
	{
		if (renderer is SpriteRenderer trial && trial.sprite)
			return trial.sprite!.texture;
		return source.HasProperty("_MainTex") ? source.mainTexture : null;
	}

	static void Restore(Binding binding)
	{
		binding.Materials.Restore();
		binding.State = "restored";
	}

	/// <summary>
	/// Restores materials but keeps bindings and clones, so tinting can resume without rediscovery.
	/// Only Prune and Retire destroy clones.
	/// </summary>
	void RestoreAll()
	{
		foreach (var actor in actors)
			if (actor != null) foreach (var binding in actor.Bindings) Restore(binding);
	}

	/// <summary>
	/// Restores before destroying clones so no renderer keeps a destroyed material. Any reveal
	/// lease on this actor becomes detached: Attached turns false, and its Dispose finds no actor
	/// to clear.
	/// </summary>
	internal void Retire(PlayerSlot player)
	{
		var actor = actors[player.Index];
		if (actor == null) return;
		foreach (var binding in actor.Bindings) Restore(binding);
		actors[player.Index] = null;
		foreach (var material in actor.Materials)
			if (material.Material) UnityEngine.Object.Destroy(material.Material!);
		actor.Materials.Clear(); actor.UsedMaterials.Clear(); actor.Bindings.Clear(); actor.Roots.Clear(); actor.DiscoveryRoots.Clear();
	}

	/// <summary>
	/// Unsubscribes from cameras, retires every slot and destroys loaded masks and the bundle
	/// shader. Clearing attempted and the request flags makes the next Tick load everything again.
	/// Dispose also calls this.
	/// </summary>
	internal void Reset()
	{
		if (installed)
		{
			Camera.onPreCull -= BeforeCamera;
			installed = false;
		}
		foreach (var player in s.Slots) Retire(player);
		foreach (var mask in masks) if (mask != null && mask) UnityEngine.Object.Destroy(mask);
		Array.Clear(masks, 0, masks.Length); Array.Clear(maskFailed, 0, maskFailed.Length);
		Array.Clear(requested, 0, requested.Length);
		if (ownsShader && shader) UnityEngine.Object.Destroy(shader);
		shader = null; attempted = ownsShader = false;
		liveMasks.Reset();
		preparedClips.Clear();
		lastPump = lastDraw = lastMainDraw = -1; discovery = 0; nextDiscovery = 0; LastError = "";
	}

	/// <summary>
	/// Builds anonymous objects for diagnostics. A slot's state is its own only when the binding
	/// state is "tracked"; otherwise the binding state is used. Coverage entries are deduplicated
	/// by key and capped at 96 per player. tinted counts bindings with at least one tinted slot.
	/// availableMasks is the array size, while sharedMasks counts masks actually loaded.
	/// </summary>
	internal object Snapshot()
	{
		var created = 0;
		var materialCount = 0;
		var active = new List<object>();
		foreach (var mask in masks) if (mask != null && mask) created++;
		for (var playerIndex = 0; playerIndex < actors.Length; playerIndex++)
			if (actors[playerIndex] is { } actor)
			{
				materialCount += actor.Materials.Count;
				var bindings = new List<object>();
				var seen = new HashSet<string>(StringComparer.Ordinal);
				var bindingCount = 0;
				var materialSlots = 0;
				var tintedSlots = 0;
				foreach (var binding in actor.Bindings)
				{
					if (!binding.Renderer) continue;
					var tinted = false;
					materialSlots += binding.MaterialCount;
					for (var index = 0; index < Math.Min(binding.Slots.Count, binding.MaterialCount); index++)
					{
						var tracked = binding.Slots[index];
						var state = binding.State == "tracked" ? tracked.State : binding.State;
						var wasTinted = state is "tinted" or
							"tinted with generated mask" or "attack tinted";
						if (wasTinted) { tinted = true; tintedSlots++; }
						// Report from the recorded source material, not the
						// renderer's current shared materials.
						var source = tracked.Source;
						var atlas = source ? Atlas(binding.Renderer, source) : null;
						var collection = binding.Sprite && binding.Sprite.Collection
							? binding.Sprite.Collection!.name : "Texture2D";
						var atlasName = atlas ? atlas!.name : "";
						var shaderName = source && source.shader ? source.shader!.name : "";
						var spriteName = binding.Sprite
							? binding.Sprite!.GetCurrentSpriteDef()?.name ?? ""
							: binding.Renderer is SpriteRenderer trial && trial.sprite
								? trial.sprite.name : "";
						var key = collection + "/" + atlasName + "/" + spriteName +
							"/" + shaderName + "/material" + index + "/" + state;
						if (bindings.Count < 96 && seen.Add(key))
							bindings.Add(new
							{
								collection, texture = atlasName, sprite = spriteName,
								renderer = binding.Renderer.GetType().Name,
								objectName = binding.Renderer.name,
								width = atlas ? atlas!.width : 0,
								height = atlas ? atlas!.height : 0,
								sourceShader = shaderName, materialSlot = index,
								materialCount = binding.MaterialCount,
								mask = tracked.Mask, state,
								body = binding.Body, eventBody = binding.EventBody,
								attack = binding.Attack, active = binding.Renderer.gameObject.activeInHierarchy
							});
					}
					if (tinted) bindingCount++;
				}
				active.Add(new
				{
					player = playerIndex + 1, cloth = s.Settings.ColorValue(playerIndex, true).Hex,
					accent = s.Settings.ColorValue(playerIndex, false).Hex,
					linked = s.Settings.Linked(playerIndex),
					original = s.Settings.OriginalCloth(playerIndex),
					strength = s.Settings.ClothStrength(playerIndex),
					coverageExhaustive = false,
					observedGaps = actor.Gaps, gapHistoryTruncated = actor.GapsTruncated,
					tracked = actor.Bindings.Count,
					tinted = bindingCount, materialSlots, tintedMaterialSlots = tintedSlots, coverage = bindings
				});
			}
		return new
		{
			enabled = s.Settings.TintPlayers.Value, shaderReady = shader != null && shader,
			availableMasks = masks.Length, sharedMasks = created,
			materials = materialCount, players = active, error = LastError
		};
	}

	/// <summary>
	/// Safe to call repeatedly. Once disposed is set, Register, Tick, Draw and the animation
	/// callbacks return early.
	/// </summary>
	public void Dispose()
	{
		if (disposed) return;
		Reset();
		disposed = true;
	}

	/// <summary>
	/// Cached property IDs; LoadShader checks that the cloth shader exposes each of these names.
	/// </summary>
	static class Properties
	{
		internal static readonly int Mask = Shader.PropertyToID("_CloakMaskTex");
		internal static readonly int Hue = Shader.PropertyToID("_TargetHue");
		internal static readonly int Saturation = Shader.PropertyToID("_TargetSat");
		internal static readonly int Value = Shader.PropertyToID("_TargetVal");
		internal static readonly int Strength = Shader.PropertyToID("_Strength");
	}

	/// <summary>
	/// One tracked renderer. Body means the hero's own tk2dSprite, EventBody means a body frame
	/// under a marker, and Attack means an attack effect. Draw fills Color, Intent and Strength
	/// before the backend's Tint reads them.
	/// </summary>
	sealed class Binding
	{
		internal GameObject? Root;
		internal ActorMarker? Owner;
		internal tk2dBaseSprite? Sprite;
		internal Renderer Renderer = null!;
		internal AppearanceMaterials<Material?> Materials = null!;
		internal bool Body, EventBody, Attack, NativePreference, NativeKeywords;
		internal int Color, MaterialCount;
		internal ClothColor Intent;
		internal float Strength;
		internal readonly List<MaterialState> Slots = new();
		internal string State = "pending";
	}

	/// <summary>
	/// Per-material-index record, kept for diagnostics and for RecordGap's deduplication.
	/// </summary>
	sealed class MaterialState
	{
		internal Material? Source;
		internal int Mask = -1;
		internal string State = "pending";
		internal string LastGap = "";
		internal string? LastGapSprite;
	}

	/// <summary>
	/// Connects one binding to the shared material wrapper. Current requires the session to still
	/// be active, the binding to still be owned, and its slot to still be current. Tint grows Slots
	/// on demand and resets Mask to -1. Native-preference and native-keyword materials still pass
	/// through ApplyReveal, so reveals fade them too.
	/// </summary>
	sealed class NativeMaterials : AppearanceMaterialBackend<Material?>
	{
		readonly PartyAppearance owner;
		readonly Actor actor;
		readonly Binding binding;
		internal NativeMaterials(PartyAppearance owner, Actor actor, Binding binding) =>
			(this.owner, this.actor, this.binding) = (owner, actor, binding);
		internal override bool Available => binding.Renderer;
		internal override bool Current => LocalSession.Active == owner.s &&
			Owned(binding, actor) && owner.s.IsCurrent(binding.Owner!.Slot);
		internal override void Read(List<Material?> materials)
		{
			binding.Renderer.GetSharedMaterials(materials);
			binding.MaterialCount = materials.Count;
		}
		internal override void Write(List<Material?> materials) =>
			binding.Renderer.SetSharedMaterials(materials);
		internal override Material? Tint(int index, Material? source)
		{
			while (binding.Slots.Count <= index) binding.Slots.Add(new());
			var slot = binding.Slots[index];
			slot.Source = source; slot.Mask = -1;
			Material? result;
			if (binding.NativePreference)
			{
				slot.State = "native preference";
				result = source;
			}
			else if (binding.NativeKeywords)
			{
				slot.State = "native keyword effect";
				result = source;
			}
			else result = owner.Apply(actor, binding, slot, source,
				binding.Color, binding.Intent, binding.Strength);
			return owner.ApplyReveal(actor, binding, slot, source, result);
		}
	}

	/// <summary>
	/// Holds a clone and its cache key. Frame, Color and Strength start at -1 so the first use
	/// always refreshes.
	/// </summary>
	sealed class OwnedMaterial
	{
		internal Material? Material;
		internal Material? Source;
		internal Texture? SourceAtlas;
		internal Shader? SourceShader;
		internal int Mask;
		internal int Frame = -1, Color = -1;
		internal float Strength = -1;
	}

	/// <summary>
	/// Opacity starts at 0, so a new lease hides the body until Show is called. Show is ignored
	/// once the lease is replaced or its identity is no longer current.
	/// </summary>
	internal sealed class RevealLease : IDisposable
	{
		readonly PartyAppearance owner;
		readonly ActorPreparation identity;
		readonly int index;
		internal float Opacity;
		internal RevealLease(PartyAppearance owner, PlayerSlot p)
		{
			this.owner = owner;
			index = p.Index;
			identity = new(owner.s, p);
		}
		internal bool Current => identity.Current;
		internal bool Attached => Current && owner.actors[index]?.Reveal == this;
		internal void Show(float opacity)
		{
			if (Attached) Opacity = Mathf.Clamp01(opacity);
		}
		public void Dispose() => owner.EndReveal(this);
	}

	/// <summary>
	/// Per-slot state for one hero handle. Roots is the membership set, and DiscoveryRoots holds
	/// the same roots in order for Tick's rotation. Gaps stores the diagnostic history that
	/// RecordGap caps.
	/// </summary>
	sealed class Actor
	{
		internal RevealLease? Reveal;
		internal ActorHandle Handle;
		internal float NextDiscovery;
		internal int DiscoveryRoot;
		internal bool GapsTruncated;
		internal readonly List<Binding> Bindings = new();
		internal readonly List<OwnedMaterial> Materials = new();
		internal readonly HashSet<GameObject> Roots = new(ReferenceComparer<GameObject>.Instance);
		internal readonly HashSet<Material?> UsedMaterials = new(ReferenceComparer<Material?>.Instance);
		internal readonly List<GameObject> DiscoveryRoots = new();
		internal readonly Dictionary<string, string> Gaps = new(StringComparer.Ordinal);
	}
}
