/*
 * Holds each menu-navigation, mouse, selection and message-canvas operation as a replaceable
 * delegate field, defaulting to the live EventSystem, UIManager input module and game canvas.
 * Getters fall back to false or null, and most setters do nothing, when the EventSystem or input
 * module is missing.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
namespace Cyrorix.Silksong.Native;

internal sealed class CanvasBackend
{
 /// <summary>
 /// Bound once to the canvas's Hide method; the Hide field skips null canvases.
 /// </summary>
 private static readonly Action<GenericMessageCanvas> NativeHide=FieldAccess.OpenMethod<Action<GenericMessageCanvas>>(typeof(GenericMessageCanvas),"Hide");
 internal Func<bool> NavigationGet=()=>EventSystem.current!=null&&EventSystem.current.sendNavigationEvents;
 internal Action<bool> NavigationSet=v=>{if(EventSystem.current!=null)EventSystem.current.sendNavigationEvents=v;};
 internal Func<bool> MouseGet=()=>UIManager.instance!=null&&UIManager.instance.inputModule!=null&&UIManager.instance.inputModule.allowMouseInput;
 internal Action<bool> MouseSet=v=>{if(UIManager.instance!=null&&UIManager.instance.inputModule!=null)UIManager.instance.inputModule.allowMouseInput=v;};
 internal Func<object> SelectionGet=()=>EventSystem.current==null?null:EventSystem.current.currentSelectedGameObject;
 /// <summary>
 /// A value that is not a GameObject clears the selection, and Unity's null check turns a destroyed
 /// object into null.
 /// </summary>
 internal Action<object> SelectionSet=v=>{if(EventSystem.current!=null){var target=v as GameObject;EventSystem.current.SetSelectedGameObject(target!=null?target:null);}};
 internal Func<InControl.HollowKnightInputModule> ModuleGet=()=>UIManager.instance==null?null:UIManager.instance.inputModule;
 internal Action<GenericMessageCanvas> Hide=source=>{if(source!=null)NativeHide(source);};
 internal Action<HeroController,object> Remove=(hero,token)=>hero.RemoveInputBlocker(token);
 /// <summary>
 /// Reuses the canvas's CanvasMessageLifetime component or adds one, then points it at the canvas.
 /// </summary>
 internal Action<GenericMessageCanvas> Track=source=>(source.GetComponent<CanvasMessageLifetime>()??source.gameObject.AddComponent<CanvasMessageLifetime>()).Source=source;
}
