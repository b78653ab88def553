using GlobalSettings;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using InControl;
using UnityEngine;
using UnityEngine.UI;
using TeamCherry.NestedFadeGroup;
using UnityEngine.SceneManagement;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
}
