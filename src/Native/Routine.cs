using System; using System.Collections; using System.Collections.Generic; using System.Linq;
using InControl; using UnityEngine; using UnityEngine.UI;
using TeamCherry.NestedFadeGroup; using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
}
