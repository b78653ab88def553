using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
}
