/*
 * Picks the sky object nearest the screen centre each frame and shows its name as a fading
 * caption, with an optional seated mode that labels many figures and planets at once. The
 * constructor loads star positions and magnitudes from an embedded CSV, and later lookups rely on
 * that catalogue. Tick must run before Draw: Tick rebuilds the seated labels, runs one shared
 * nearest-within-radius test over sun, moon, stars, planets and deep-sky objects, then tests
 * constellation figures and fades the caption. Draw, called from the GUI pass, reads the caption,
 * alpha and seated label arrays that Tick leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace AstralSkies {
	// Identifies the sun, moon, stars and planets under the centre of the screen. Each object carries
	// the area its picture covers, so the cursor has to rest within that area rather than simply near
	// a point.
	internal sealed class SkyObserver {
		readonly Settings config;
		readonly GameApi api;
		/// <summary>
		/// Star directions keyed by the catalogue number in the first CSV column; figure members
		/// and named stars are looked up here by that number.
		/// </summary>
		readonly Dictionary<int, Astronomy.Vector> catalogue = new Dictionary<int, Astronomy.Vector>();
		readonly Dictionary<int, double> magnitudes = new Dictionary<int, double>();
		/// <summary>
		/// Maps each named star to the figure index that GuideCatalog.StarGuide gives for it; a
		/// negative value means the star belongs to no figure.
		/// </summary>
		readonly Dictionary<int, int> guideIndices = new Dictionary<int, int>();
		readonly GuideCatalog.Focus guideFocus = new GuideCatalog.Focus();
		public int FocusedGuide => guideFocus.Index;
		public float GuideFocus => guideFocus.Strength;
		string target = "";
		string caption = "";
		/// <summary>
		/// since is when the current target first appeared; alpha is the caption opacity, from 0 to
		/// 1.
		/// </summary>
		float since, alpha;
		float lastSeen;
		Vector3 lastDirection;
		GUIStyle style;
		string colourSource, colourTheme; bool customColour; Color nameInk;
		/// <summary>
		/// Layer mask shared by all instances and built once on the first Clear call.
		/// </summary>
		static int observationLayers;
		static bool observationLayersReady;
		/// <summary>
		/// The seated arrays run in parallel and hold ObservationOverlay.Capacity labels; only the
		/// first seatedCount entries are live.
		/// </summary>
		readonly Vector3[] seatedDirections = new Vector3[ObservationOverlay.Capacity];
		readonly Vector3[] seatedScreen = new Vector3[ObservationOverlay.Capacity];
		readonly string[] seatedCaptions = new string[ObservationOverlay.Capacity];
		readonly string[] figureNames = new string[GuideCatalog.Figures.Length];
		int seatedCount;
		float seatedAfter;
		/// <summary>
		/// Starts at -1 so the first seated tick always rebuilds, whatever the configuration
		/// revision is.
		/// </summary>
		long seatedRevision = -1;
		string seatedLanguage;
		string[] planetNames;
		readonly bool[] seatedVisible = new bool[ObservationOverlay.Capacity];
		readonly Rect[] seatedRects = new Rect[ObservationOverlay.Capacity];

		public SkyObserver( Settings c, GameApi a ) {
			config = c;
			api = a;
			foreach( var name in GuideCatalog.StarNames ) guideIndices[ name.Key ] = GuideCatalog.StarGuide( name.Key );
			using( Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream( "AstralSkies.stars.csv" ) )
			using( StreamReader r = new StreamReader( stream ) ) {
				string line;
				while( ( line = r.ReadLine() ) != null ) {
					// Lines that start with '#' and blank lines are skipped; every other line must
					// have at least four comma-separated fields, or parsing throws.
					if( line.StartsWith( "#" ) || line.Length == 0 ) continue;
					string[] p = line.Split( ',' );
					int hr = int.Parse( p[ 0 ] );
					catalogue[ hr ] = CelestialDetail.Equatorial( double.Parse( p[ 1 ], CultureInfo.InvariantCulture ), double.Parse( p[ 2 ], CultureInfo.InvariantCulture ) );
					magnitudes[ hr ] = double.Parse( p[ 3 ], CultureInfo.InvariantCulture );
				}
			}
		}

		/// <summary>
		/// Narrows to float and normalizes, so callers always get a unit direction.
		/// </summary>
		static Vector3 V( Astronomy.Vector v ) { return new Vector3( (float)v.x, (float)v.y, (float)v.z ).normalized; }

		public void Reset() {
			target = caption = "";
			alpha = 0;
			guideFocus.Reset();
			ResetSeated();
		}

		public void Tick( SkyState state, bool gpu, bool menuOpen, bool coherent, float blood, Matrix4x4 fieldRotation ) {
			Camera camera = Camera.main;
			// With no state, an open menu, the feature disabled or no main camera, all caption,
			// focus and seated state is cleared, so nothing lingers on screen.
			if( state == null || menuOpen || !config.Enabled.Value || !camera ) { Reset(); return; }
			// Night stars count only at visibility 0.04 or above. Daytime particles count below
			// 0.99, so both can be active in twilight.
			bool starsActive = gpu && config.Stars.Value && api.StarVisibility( config.EffectiveTwilight ) >= 0.04f;
			bool dayParticlesActive = gpu && config.Stars.Value && config.DayParticlesSupported && ( config.DayStars.Value || config.DayPlanets.Value ) && api.StarVisibility( config.EffectiveTwilight ) < 0.99f;
			// Sky time in days, used for planet positions and the 365250-day limit.
			double time = state.worldSeconds / state.dayLength;
			Func<Astronomy.Vector, Vector3> horizontal = v => config.DisplayFieldDirection( fieldRotation.MultiplyVector( V( v ) ).normalized );
			TickSeated( state, camera, starsActive, dayParticlesActive, horizontal );

			// Matrices and pixel area are read from the camera here.
			double best = double.PositiveInfinity;
			string selected = "";
			string selectedKind = null;
			Vector3 selectedDirection = Vector3.zero;
			int selectedStar = -1;
			Matrix4x4 view = camera.worldToCameraMatrix, projection = camera.projectionMatrix;
			// Pixel focal length: m11 is the vertical projection scale, and half the pixel height
			// times it converts a tangent offset into pixels.
			double height = camera.pixelHeight, focal = Math.Abs( (double)projection.m11 ) * height * 0.5;

			// Sun, moon, stars and planets share the same nearest-within-radius test.
			Action<string, Vector3, double, string, int, bool> examine = ( name, d, core, kind, hr, disc ) => {
				// Discs, and all objects when there is no horizon shift, use the displayed
				// altitude directly; other objects use the altitude before the shift.
				if( !CelestialAppearance.Identifiable( disc || config.HorizonShift == 0 ? d.y : ReferenceFieldAltitude( d, config.HorizonShift ), disc ) ) return;
				double dist; if( !Point( camera, view, projection, height, d, out dist ) ) return;
				double radius = ReticleHit.PointRadius( core, focal, height ) * config.AimTolerance.Value;
				// best holds squared pixel distance, so the strict less-than keeps the object
				// examined first on a tie. The raycast runs last, only for candidates that already
				// beat the current best.
				if( dist < best && ReticleHit.Contains( dist, radius ) && Clear( camera, d ) ) { best = dist; selected = hr >= 0 ? Translations.Get( "as_star_hr_" + hr ) : name; selectedDirection = d; selectedKind = kind; selectedStar = hr; }
			};
			// Sun and moon are examined only when the day fraction is available and the state is
			// coherent.
			if( config.Identify.Value && coherent && api.TryDayFraction( out double dayFraction ) ) {
				EclipseMath.Frame frame = config.CelestialFrame( state, dayFraction, blood, true );
				examine( Translations.Get( "as_ui_sun" ), CelestialDiscs.Calibrated( frame.Sun, config.NorthYaw.Value ), Math.Tan( frame.SunRadius ), null, -1, true );
				SolarLunar.BloodPhase( state.Phase, blood );
				examine( blood > 0.5f ? Translations.Get( "as_ui_blood_moon" ) : Translations.Get( "as_ui_moon_ec7f31" ), CelestialDiscs.Calibrated( frame.Moon, config.NorthYaw.Value ), Math.Tan( frame.MoonRadius ), null, -1, true );
			}
			if( config.Identify.Value && ( starsActive || dayParticlesActive ) ) {
				foreach( KeyValuePair<int, string> name in GuideCatalog.StarNames ) {
					// A named star can still be picked in daylight when daytime stars are on and
					// DaySkySelection accepts it.
					bool dayStar = config.DayStars.Value && config.DayStarBrightness.Value > 0 && DaySkySelection.Star( name.Key, magnitudes[ name.Key ], config.DayBigDipper.Value );
					if( starsActive || dayStar ) {
						Astronomy.Vector e; if( catalogue.TryGetValue( name.Key, out e ) ) {
							var starDirection = horizontal( e );
							bool constellationStar = guideIndices[ name.Key ] >= 0;
							bool constellationSelectable = starsActive && config.GuideEnabled && constellationStar;
							// Stars that belong to a selectable figure get the larger anchor size,
							// so their hit area matches the bigger drawn point.
							double starRadius = ReticleHit.StarCore( magnitudes[ name.Key ], config.StarSize.Value * config.NamedStarSize.Value, constellationSelectable, config.GuideAnchorSize.Value * config.NamedStarSize.Value );
							examine( null, starDirection, starRadius, "as_observation_star", name.Key, false );
						}
					}
				}
				// Planets are skipped beyond 365250 days.
				if( config.Planets.Value && time <= 365250.0 ) {
					if( starsActive || config.DayPlanets.Value && config.DayPlanetBrightness.Value > 0 ) {
					string[] names = Translations.PlanetNames();
					// Index 2 is skipped, so five of the six indices are examined.
					for( int i = 0; i < 6; i++ ) {
						if( i == 2 ) continue;
						double brightness = Math.Max( 0, 1 - Astronomy.PlanetMagnitude( i, time ) );
						// Example: magnitude -2 gives brightness 3 and radius 0.7 × 1.78 ×
						// PlanetSize / 1024, about 0.00122 at size 1; any magnitude of 1 or more
						// gives the floor 0.91 × PlanetSize / 1024.
						double radius = 0.7 * ( 1.3 + brightness * 0.16 ) * config.PlanetSize.Value / 1024.0;
						examine( names[ i ], horizontal( Astronomy.Geocentric( i, time ) ), radius, null, -1, false );
					}
					}
				}
				if( starsActive && config.DeepSky.Value ) {
					// A core of zero leaves only what ReticleHit.PointRadius derives from the
					// focal length and height.
					examine( Translations.Get( "as_ui_andromeda_m31_00a09c" ), horizontal( CelestialDetail.Andromeda ), 0, null, -1, false );
					examine( Translations.Get( "as_ui_pleiades_m45_371709" ), horizontal( CelestialDetail.Pleiades ), 0, null, -1, false );
				}
			}
			// Only stars set a kind, so only star names are wrapped in the kind template and can
			// gain a constellation line.
			if( selectedKind != null ) {
				selected = Translations.Format( selectedKind, selected );
				string constellationKey = GuideCatalog.StarConstellationKey( selectedStar ), constellation = constellationKey == null ? null : Translations.Get( constellationKey );
				if( config.GuideNames.Value && constellation != null ) selected += "\n" + Translations.Format( "as_observation_constellation", constellation );
			}
			int selectedGuide = -1;

			// Seated observation turns off the figure pick, because seated mode already labels the
			// figures.
			bool guideActive = !config.SeatedObservation && config.Identify.Value && ( config.GuideNames.Value || config.EffectiveGuideHighlight ) && config.GuideEnabled && starsActive;
			if( guideActive ) {
				string guide = ""; double guideBest = double.PositiveInfinity; Vector3 guideDirection = Vector3.zero;
				Ray ray = camera.ViewportPointToRay( new Vector3( 0.5f, 0.5f, 0 ) );
				void ExamineGuide( int index, Vector3 d, double radius ) {
					double dist;
					if( !CelestialAppearance.Identifiable( ReferenceFieldAltitude( d, config.HorizonShift ), false ) ) return;
					// guideBest is separate from best, so a figure and a single object can both be
					// chosen in one frame.
					if( Point( camera, view, projection, height, d, out dist ) && dist < guideBest && ReticleHit.Contains( dist, radius * config.AimTolerance.Value ) && Clear( camera, d ) ) {
						guideBest = dist; selectedGuide = index; guide = Translations.Get( GuideCatalog.Keys[ index ] ); guideDirection = d;
					}
				}
				// Each visible figure is tested through its member stars and, if connections are
				// on, through the point on each drawn segment closest to the view ray.
				for( int g = 0; g < GuideCatalog.Members.Length; g++ ) {
					if( !GuideCatalog.Visible( g, config.SummerTriangle.Value ) ) continue;
					foreach( int hr in GuideCatalog.Members[ g ] ) {
						ExamineGuide( g, horizontal( catalogue[ hr ] ), ReticleHit.PointRadius( ReticleHit.StarCore( magnitudes[ hr ], config.StarSize.Value * config.NamedStarSize.Value, true, config.GuideAnchorSize.Value * config.NamedStarSize.Value ), focal, height ) );
					}
					if( config.GuideConnections ) foreach( int segment in GuideCatalog.PathGroups[ g ] ) {
						int[] path = GuideCatalog.Paths[ segment ];
						for( int p = 1; p < path.Length; p++ ) {
							Vector3 from = horizontal( catalogue[ path[ p - 1 ] ] ), to = horizontal( catalogue[ path[ p ] ] );
							// The arc point nearest the centre ray lets aiming anywhere along a
							// line select the figure, tested against the line radius.
							Astronomy.Vector marker = GuideCatalog.ClosestOnArc( new Astronomy.Vector( ray.direction.x, ray.direction.y, ray.direction.z ), new Astronomy.Vector( from.x, from.y, from.z ), new Astronomy.Vector( to.x, to.y, to.z ) );
							ExamineGuide( g, V( marker ), ReticleHit.LineRadius( focal, height ) );
						}
					}
				}
				// With no object selected, the caption's angles refer to the figure's nearest
				// point.
				if( selected.Length == 0 && config.GuideNames.Value ) selectedDirection = guideDirection;
				// Figure 0 and the summer triangle use the asterism template; all others use the
				// constellation template.
				if( guide.Length > 0 ) guide = Translations.Format( selectedGuide == 0 || selectedGuide == GuideCatalog.SummerTriangle ? "as_observation_asterism" : "as_observation_constellation", guide );
				selected = ObservationLabel.Choose( selected, guide, config.GuideNames.Value );
			}
			// A selected star overrides the figure pick with its own figure, which may be -1 for a
			// star outside any figure.
			if( selectedStar >= 0 ) selectedGuide = guideIndices[ selectedStar ];
			bool guideDisplayActive = starsActive && config.GuideEnabled && config.EffectiveGuideHighlight;
			if( !guideDisplayActive ) guideFocus.Reset();
			else guideFocus.Tick( selectedGuide, Time.unscaledTime, config.GuideDwell.Value, config.GuideHold.Value, config.GuideFade.Value );

			if( selected.Length > 0 ) {
				// A new target restarts the dwell timer; a repeat keeps it, so the fade-in
				// continues.
				if( selected != target ) { target = selected; since = Time.unscaledTime; } lastSeen = Time.unscaledTime; lastDirection = selectedDirection;
				// Example: dwell 0.5 s and fade 0.25 s give alpha 0.4 at 0.6 s after the target
				// appeared.
				alpha = Mathf.Clamp01( ( Time.unscaledTime - since - config.IdentifyDwell.Value ) / config.GuideFade.Value );
			} else if( config.GuideHold.Value > 0 && target.Length > 0 && Time.unscaledTime - lastSeen < config.GuideHold.Value + config.GuideFade.Value ) {
				// While held, alpha can only fall. With hold 1 s and fade 0.5 s, 1.25 s after last
				// seen the cap is 0.5, and the last direction keeps the angles stable.
				alpha = Mathf.Min( alpha, Mathf.Clamp01( 1 - ( Time.unscaledTime - lastSeen - config.GuideHold.Value ) / config.GuideFade.Value ) ); selectedDirection = lastDirection;
			} else { target = ""; alpha = 0; }
			caption = target;
			if( target.Length > 0 && config.ObservationAngles.Value ) {
				// Altitude comes from the direction's vertical component, clamped against float
				// drift before Asin and converted by SkyMath.Deg.
				double altitude = Math.Asin( Mathf.Clamp( selectedDirection.y, -1f, 1f ) ) / SkyMath.Deg;
				// Azimuth measured from +z toward +x, taken as a fraction of a turn through
				// SkyMath.Fraction and scaled to degrees.
				double azimuth = SkyMath.Fraction( Math.Atan2( selectedDirection.x, selectedDirection.z ) / ( 2 * Math.PI ) ) * 360;
				string angles = "  ·  " + altitude.ToString( "F0" ) + "° / " + azimuth.ToString( "F0" ) + "°";
				int split = caption.IndexOf( '\n' );
				// Angles go before the first line break so they stay on the name line, not the
				// constellation line.
				caption = split < 0 ? caption + angles : caption.Insert( split, angles );
			}
		}

		static bool Clear( Camera camera, Vector3 direction ) {
			// Only these walls, solids and terrain layers block a target. Triggers do not occlude it.
			if( !observationLayersReady ) {
				observationLayers = LayerMask.GetMask( "Default", "static_solid", "Default_small", "terrain", "piece" );
				observationLayersReady = true;
			}
			// Any hit on those layers out to the far clip plane counts as blocking; triggers are
			// ignored.
			return !Physics.Raycast( camera.transform.position, direction, camera.farClipPlane, observationLayers, QueryTriggerInteraction.Ignore );
		}

		static double ReferenceFieldAltitude( Vector3 displayed, float shift ) => HorizonPresentation.ReferenceAltitude( displayed.y, shift );
		static bool Point( Camera camera, Matrix4x4 view, Matrix4x4 projection, double height, Vector3 world, out double distance ) {
			distance = double.PositiveInfinity;
			// MultiplyVector drops translation, treating each sky direction as infinitely far
			// away.
			Vector3 p = view.MultiplyVector( world ), clip = projection.MultiplyPoint( p );
			// Unity camera space looks down negative z, so z at or above zero is beside or behind
			// the viewer.
			if( p.z >= 0 ) return false;
			// Normalized device coordinates scaled by half the pixel size give the pixel offset
			// from the screen centre; the return value is its squared length.
			double x = clip.x * camera.pixelWidth * 0.5, y = clip.y * height * 0.5;
			distance = x * x + y * y;
			return !double.IsNaN( distance ) && !double.IsInfinity( distance );
		}

		public void Draw() {
			// Created on first Draw because GUI.skin is only available during the GUI pass.
			if( style == null ) style = new GUIStyle( GUI.skin.label ) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = true };
			MenuFonts.Apply( style );
			Color previous = GUI.color;
			try {
				// Cache only the formatted ink. Reading the configured hex string every frame allocates
				// and churns the GC even while the target caption remains unchanged.
				if( colourSource != config.NameColor.Value || colourTheme != config.Theme.Value || customColour != config.CustomNameColor.Value ) { colourSource = config.NameColor.Value; colourTheme = config.Theme.Value; customColour = config.CustomNameColor.Value; ObjectNameInk.Resolve( colourTheme, customColour, colourSource, out double red, out double green, out double blue ); nameInk = new Color( (float)red, (float)green, (float)blue ); }
				// A white text colour lets GUI.color alone set the final hue and opacity.
				style.normal.textColor = Color.white;
				// Seated labels are drawn first so the centre caption sits on top of them.
				DrawSeated();
				// The early return still passes through finally, so GUI.color is restored.
				if( alpha <= 0 ) return;
				float width = Mathf.Min( 760, Screen.width * 0.88f ), height = style.CalcHeight( new GUIContent( caption ), width );
				// Centred horizontally, 34 pixels below the screen centre, at most 760 pixels or
				// 88% of screen width.
				Label( new Rect( ( Screen.width - width ) / 2, Screen.height / 2 + 34, width, height ), caption, nameInk, alpha );
			} finally { GUI.color = previous; }
		}

		// A black shadow makes a white name readable over bright sky.
		void Label( Rect rect, string text, Color color, float opacity ) {
			// The shadow uses the same opacity, so it fades with the text.
			GUI.color = new Color( 0, 0, 0, opacity );
			GUI.Label( new Rect( rect.x + 1, rect.y + 1, rect.width, rect.height ), text, style );
			GUI.color = new Color( color.r, color.g, color.b, opacity );
			GUI.Label( rect, text, style );
		}

		void ResetSeated() {
			seatedCount = 0;
			// Zero makes the next seated tick rebuild immediately.
			seatedAfter = 0;
		}

		bool SeatedOnScreen( Camera camera, Vector3 direction, out Vector3 screen ) {
			// A point 100 units along the direction stands in for the object when projecting to
			// viewport coordinates.
			screen = camera.WorldToViewportPoint( camera.transform.position + direction * 100 );
			return ObservationOverlay.OnScreen( screen.x, screen.y, screen.z, ReferenceFieldAltitude( direction, config.HorizonShift ) );
		}

		// These lightweight labels are opt-in and collision-raycast, so distant figures do not appear
		// through terrain or walls. Seated observation has no glow tint, so its markers use the
		// configured name colour alone.
		void TickSeated( SkyState state, Camera camera, bool field, bool dayField, Func<Astronomy.Vector, Vector3> horizontal ) {
			void Add( string text, Vector3 direction ) {
				// Labels past capacity, off screen or occluded are dropped; occlusion is checked
				// only at rebuild time.
				if( seatedCount >= ObservationOverlay.Capacity || !SeatedOnScreen( camera, direction, out Vector3 _ ) || !Clear( camera, direction ) ) return;
				seatedCaptions[ seatedCount ] = text;
				seatedDirections[ seatedCount++ ] = direction;
			}
			// Seated mode needs either the night field or the daytime particles to be active.
			if( !config.SeatedObservation || ( !field && !dayField ) ) { ResetSeated(); return; }
			bool languageChanged = seatedLanguage != Translations.Language;
			if( languageChanged ) {
				seatedLanguage = Translations.Language;
				for( int i = 0; i < figureNames.Length; i++ ) figureNames[ i ] = Translations.Get( GuideCatalog.Keys[ i ] );
				planetNames = Translations.PlanetNames();
			}
			// The projected figure centroids move slowly, so the label list is rebuilt only a few
			// times per second. Screen positions still follow the camera every frame.
			if( Time.unscaledTime >= seatedAfter || languageChanged || seatedRevision != config.ConfigurationRevision ) {
				seatedAfter = Time.unscaledTime + ObservationOverlay.RefreshSeconds;
				seatedRevision = config.ConfigurationRevision;
				seatedCount = 0;
				// Figures are labelled only with the night field active and nonzero figure, sky
				// and star gains.
				if( field && config.GuideGain.Value > 0 && config.SkyGain.Value * config.StarBrightness.Value > 0 ) for( int g = 0; g < GuideCatalog.Members.Length; g++ ) {
					if( !GuideCatalog.Visible( g, config.SummerTriangle.Value ) ) continue;
					// Place the figure at the direction centroid of its visible stars.
					Vector3 aggregate = Vector3.zero, first = Vector3.zero; int stars = 0;
					foreach( int hr in GuideCatalog.Members[ g ] ) {
						Vector3 d = horizontal( catalogue[ hr ] );
						// Only members currently on screen count toward the centroid.
						if( SeatedOnScreen( camera, d, out _ ) ) { if( stars++ == 0 ) first = d; aggregate += d; }
					}
					if( stars > 0 ) {
						int before = seatedCount; Add( figureNames[ g ], aggregate.normalized );
						// When the centroid cannot be labelled, keep the first visible star instead of
						// hiding a visibly lit pattern.
						if( seatedCount == before && stars > 1 ) Add( figureNames[ g ], first );
					}
				}
				double time = state.worldSeconds / state.dayLength;
				if( config.Planets.Value && time <= 365250.0 && ( field || config.DayPlanets.Value && config.DayPlanetBrightness.Value > 0 ) && config.PlanetGain.Value * config.PlanetBrightness.Value > 0 ) {
					// Planets whose light multiplier is zero are not labelled.
					for( int i = 0; i < 6; i++ ) if( i != 2 && config.PlanetLightMultiplier( i ) > 0 ) Add( planetNames[ i ], horizontal( Astronomy.Geocentric( i, time ) ) );
				}
			}
			// Runs every frame, so labels track the camera between rebuilds.
			for( int i = 0; i < seatedCount; i++ ) seatedVisible[ i ] = SeatedOnScreen( camera, seatedDirections[ i ], out seatedScreen[ i ] );
		}

		void DrawSeated() {
			if( !config.SeatedObservation ) return;
			float width = Mathf.Min( 220, Screen.width * 0.3f );
			int shown = 0;
			for( int i = 0; i < seatedCount; i++ ) {
				if( !seatedVisible[ i ] ) continue;
				Vector3 s = seatedScreen[ i ];
				// Label box sits 10 pixels below the projected point, clamped to keep it on
				// screen.
				Rect rect = new Rect( Mathf.Clamp( s.x * Screen.width - width / 2, 4, Screen.width - width - 4 ), Mathf.Clamp( ( 1 - s.y ) * Screen.height + 10, 4, Screen.height - 32 ), width, 28 );
				// Yield to every earlier label, trying up to five one-row shifts.
				for( int j = 0; j < 5; j++ ) {
					bool collides = false;
					// Labels only yield to already-drawn ones.
					for( int previous = 0; previous < shown; previous++ ) if( rect.Overlaps( seatedRects[ previous ] ) ) { collides = true; break; }
					if( !collides ) break;
					// Moves down one 28-pixel row, or up two rows near the bottom edge, never
					// above y = 4. After five tries the label is drawn even if it still overlaps.
					rect.y = rect.y + 28 <= Screen.height - 32 ? rect.y + 28 : Mathf.Max( 4, rect.y - 56 );
				}
				// seatedRects is indexed by drawn labels, not by seated slots.
				seatedRects[ shown++ ] = rect;
				Label( rect, seatedCaptions[ i ], nameInk, 1 );
			}
		}
	}
}
