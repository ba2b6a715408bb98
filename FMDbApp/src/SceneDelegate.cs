/*
 * Registers a scene delegate under the Objective-C name SceneDelegate that adds nothing to the
 * MAUI base class.
 */
using Foundation;

namespace FMDbApp;

[Register("SceneDelegate")]
public class SceneDelegate : MauiUISceneDelegate
{
}
