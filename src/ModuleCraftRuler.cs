/*
 * Defines a ruler marker part module that saves its ruler settings with the part, plus a few
 * vector helpers for placing ruler points. Each marker persists its endpoint, tool, measurement,
 * colour choice, plane frame and circle settings. On start it gives itself a random identifier if
 * it has none and rebuilds its PinVisual. It passes pin creation, and its own destruction, to the
 * active RulerController when one exists. RulerMath projects points onto planes, measures angles
 * and snaps a point to one axis of a rotated frame.
 */
using System;
using UnityEngine;

namespace CraftSettings
{
    public sealed class ModuleCraftRulerMarker : PartModule
    {
        [KSPField(isPersistant = true)] public int endpoint;
        [KSPField(isPersistant = true)] public int tool;
        [KSPField(isPersistant = true)] public string measurement = "";
        [KSPField(isPersistant = true)] public int colorIndex = -1;
        [KSPField(isPersistant = true)] public string markerId = "";
        [KSPField(isPersistant = true)] public string fromMarkerId = "";
        [KSPField(isPersistant = true)] public string angleReferenceId = "";
        [KSPField(isPersistant = true)] public bool planeValid;
        [KSPField(isPersistant = true)] public Vector3 planeOrigin;
        [KSPField(isPersistant = true)] public Vector3 planeNormal;
        [KSPField(isPersistant = true)] public Vector3 planeRight;
        [KSPField(isPersistant = true)] public float circleRadiusX = 1f;
        [KSPField(isPersistant = true)] public float circleRadiusY = 1f;
        [KSPField(isPersistant = true)] public int circleSection;
        [KSPField(isPersistant = true)] public float circleHeight;
        [KSPField(isPersistant = true)] public bool customColorEnabled;
        [KSPField(isPersistant = true)] public Vector3 customColor = Vector3.one;
        /// <summary>
        /// Cached PinVisual component: found on the part or added the first time RefreshAppearance
        /// runs, then reused.
        /// </summary>
        PinVisual visual;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            RefreshAppearance();
        }

        public Color MarkerColor
        {
            get
            {
                // When enabled, the custom colour wins; it is stored as an RGB Vector3 and always
                // made opaque. Otherwise PairColor derives the colour from colorIndex and
                // measurement.
                return customColorEnabled ? new Color(customColor.x, customColor.y,
                    customColor.z, 1f) : PinVisual.PairColor(colorIndex, measurement);
            }
        }

        public void RefreshAppearance()
        {
            // A 32-digit hex GUID ("N" format has no dashes) is created only when the field is
            // empty, so a saved identifier stays the same across reloads.
            if (string.IsNullOrEmpty(markerId))
                markerId = Guid.NewGuid().ToString("N");
            // Stack attachment is on only for the circle-centre mount tool at endpoint 0; every
            // other marker has it switched off.
            part.attachRules.stack = tool == (int)RulerToolKind.CircleCenterMount &&
                                     endpoint == 0;
            // Keeps the AddPin event hidden from the editor menu and runs its label through
            // localisation on each refresh.
            if (Events != null && Events["AddPin"] != null)
            {
                Events["AddPin"].active = false;
                Events["AddPin"].guiName = L10n.Text("핀 추가");
            }
            if (visual == null)
                visual = part.GetComponent<PinVisual>();
            if (visual == null)
                visual = part.gameObject.AddComponent<PinVisual>();
            // Rebuilt on every refresh, so colour or tool changes appear once RefreshAppearance
            // runs again. The flag comes from CircleHandleGeometry.IsSphere for this tool and
            // endpoint.
            visual.Build(part, MarkerColor,
                CircleHandleGeometry.IsSphere(tool, endpoint));
        }

        [KSPEvent(guiActiveEditor = true, guiActive = false, guiName = "핀 추가")]
        public void AddPin()
        {
            // Does nothing without an active controller. When BeginFrom refuses this marker, the
            // controller's Message is shown for five seconds in the upper left.
            if (RulerController.Active == null)
                return;
            if (!RulerController.Active.BeginFrom(this))
                Ui.Message(RulerController.Active.Message, 5f, ScreenMessageStyle.UPPER_LEFT);
        }

        void OnDestroy()
        {
            // Reports this part's removal to the active controller, if there is one.
            if (RulerController.Active != null)
                RulerController.Active.MarkerDestroyed(part);
        }
    }

    public static class RulerMath
    {
        /// <summary>
        /// Moves desired along normal onto the plane through origin; the normal need not be unit
        /// length because the offset is divided by its squared length. Example: origin 0, desired
        /// (1,2,3) and normal (0,2,0) give a dot of 4, 4/4 = 1, so the result is (1,0,3). A
        /// near-zero normal returns desired unchanged.
        /// </summary>
        public static Vector3 ProjectPlane(Vector3 origin, Vector3 desired, Vector3 normal)
        {
            float denominator = normal.sqrMagnitude;
            if (denominator < 1e-6f)
                return desired;
            return desired - normal * (Vector3.Dot(desired - origin, normal) / denominator);
        }

        public static float Angle(Vector3 vertex, Vector3 end1, Vector3 end2)
        {
            Vector3 a = end1 - vertex, b = end2 - vertex;
            // Result is in degrees, or NaN when either arm is shorter than about 0.001 (squared
            // length below 1e-6).
            return a.sqrMagnitude < 1e-6f || b.sqrMagnitude < 1e-6f ? float.NaN :
                Vector3.Angle(a, b);
        }

        public static float Exterior(float interior)
        {
            // Supplement of the interior angle; for example, 60 gives 120.
            return 180f - interior;
        }

        /// <summary>
        /// Expresses the offset in basis's local frame and keeps only its largest component, with
        /// ties going to x and then y. Example: anchor 0, identity basis and desired (3,-5,1) give
        /// (0,-5,0).
        /// </summary>
        public static Vector3 Constrain(Vector3 anchor, Vector3 desired, Quaternion basis)
        {
            Vector3 local = Quaternion.Inverse(basis) * (desired - anchor);
            float ax = Mathf.Abs(local.x), ay = Mathf.Abs(local.y), az = Mathf.Abs(local.z);
            if (ax >= ay && ax >= az) local = new Vector3(local.x, 0f, 0f);
            else if (ay >= az) local = new Vector3(0f, local.y, 0f);
            else local = new Vector3(0f, 0f, local.z);
            return anchor + basis * local;
        }
    }
}
