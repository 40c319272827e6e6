/*
 * Builds a small village scene out of procedurally generated meshes: two timber houses, a
 * woodshed, a well, a cart and two fences, each placed on the terrain of a FordOrbitWorld.
 * Populate creates one Workshop, which loads a single shared material and records every mesh it
 * produces. Each drawing step opens an Ink, adds boxes, beams, rings and quads in that Ink's local
 * frame, then calls Finish to turn the collected vertices into a mesh on a new child object.
 * Workshop.Solid also passes collision boxes to the world, and open windows and lamps register
 * light points with FordOrbitTorches as they are built.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Actor.Presentation.FordOrbit
{
    public static class FordOrbitBuildings
    {
        /// <summary>
        /// Each vertex stores the ordinal of its paint in the x component of UV channel 1, so the
        /// order of these entries is what the material receives as a number.
        /// </summary>
        private enum Paint
        {
            Logs, Lime, Stone, Slate, Oak, Clay, Brick, Iron,
            Straw, Ash, Swan, Amber, Madder, Woad, Endgrain,
            Tar, DoorPanel, Shutter, Peg, Planter,
            Blossoms, CutBeam, Awning, MealSack, Coping,
        }

        private static Vector3 P(float x, float y, float z) => new Vector3(x, y, z);

        private static Quaternion Yaw(float angle) => Quaternion.Euler(0f, angle, 0f);

        /// <summary>
        /// Each building helper creates its own site objects under world.Root, so the order of
        /// these calls only affects the order of children and of entries in the shared mesh list.
        /// </summary>
        public static void Populate(FordOrbitWorld world)
        {
            // The Workshop constructor adds a FordOrbitWorkshopAssets component holding the
            // material and the mesh list, so one Populate call adds one such component to
            // world.Root.
            Workshop shop = new Workshop(world);
            House(shop, true);
            House(shop, false);
            Shelter(shop);
            Well(shop);
            Wagon(shop);
            // The point arrays are offsets from the fence site; Fence overwrites their y values
            // with sampled ground heights.
            Fence(shop, "Inn yard fence", -6.45f, 4.7f, new[] {
                P(0f, 0f, 0f), P(0f, 0f, 1.32f), P(1.15f, 0f, 1.5f), P(2.3f, 0f, 1.5f), P(3.45f, 0f, 1.5f)
            });
            Fence(shop, "Coppice fence", -7.1f, -3.2f, new[] {
                P(0f, 0f, 0f), P(-0.18f, 0f, -1.25f), P(-0.3f, 0f, -2.5f), P(0.65f, 0f, -3f), P(1.8f, 0f, -3f)
            });
        }

        /// <summary>
        /// Builds a double-pitched roof centred on the Ink's origin, with the ridge along local x
        /// at height peak and the eaves at z = ±d/2, height eave. Each slope is split into bays
        /// along x, and every bay gets a top face, a Tar underside, an edge fascia and, at the two
        /// ends, CutBeam end faces. Adjacent bays share their joint points, so the quads meet with
        /// no gaps.
        /// </summary>
        private static void Roof(Ink m, float w, float d, float eave, float peak, Paint roof)
        {
            float x = w * 0.5f;
            float z = d * 0.5f;
            // One bay per roughly 0.43 m of width, never fewer than 3; for the inn roof w = 4.08
            // gives 4.08 / 0.43 ≈ 9.49, which rounds to 9 bays.
            int bays = Mathf.Max(3, Mathf.RoundToInt(w / 0.43f));

            // Returns a joint point along the ridge (side 0) or along one eave (side -1 or 1). The
            // sin(π·s) term is 0 at both ends and largest in the middle, so the ridge and eaves
            // sag slightly at mid-span.
            Vector3 Timberline(int joint, int side)
            {
                float s = joint / (float)bays;
                float u = Mathf.Sin(Mathf.PI * s);
                // Ridge points sit on z = 0 with no jitter, so both slopes share exactly the same
                // ridge line.
                if (side == 0)
                {
                    return P(-x + w * s, peak - 0.042f * u, 0f);
                }
                // The eave jitter depends on the joint index and the side, so a joint shared by
                // two bays gets the same offset each time, and the two eaves differ from each
                // other.
                float v = 0.019f * Mathf.Sin(joint * 2.83f + side);
                return P(-x + w * s, eave - 0.055f * u + v, side * (z + v));
            }

            // UV extent across the whole roof, capped just below 1 so the tile never wraps into
            // its neighbour; each bay takes an equal 1/bays slice of it.
            float across = Mathf.Min(0.9998f, w / 3.9f);
            // UV height is the slope length divided by 2.09, with the same cap. Slope length is
            // the straight distance from eave to ridge in the y-z plane.
            float slope = Mathf.Min(0.9998f, Mathf.Sqrt(z * z + (peak - eave) * (peak - eave)) / 2.09f);
            // The underside and fascia faces sit 0.095 below the top surface, which gives the roof
            // its visible thickness.
            Vector3 under = Vector3.down * 0.095f;
            foreach (int side in new[] { -1, 1 })
            {
                // (0, z, side·(peak−eave)) is perpendicular to the slope direction (0, eave−peak,
                // side·z), so after normalising it is that slope's outward normal.
                Vector3 up = P(0f, z, side * (peak - eave)).normalized;
                for (int k = 0; k < bays; k++)
                {
                    Vector3 foremost = Timberline(k, side);
                    Vector3 apex = Timberline(k + 1, side);
                    Vector3 farthest = Timberline(k + 1, 0);
                    Vector3 cusp = Timberline(k, 0);
                    // Explicit from/span place this bay's slice of the roof tile, so a paint's
                    // texture runs across the whole roof instead of restarting on every bay.
                    m.Face(foremost, apex, farthest, cusp, up, roof, 255, false,
                        new Vector2(across * k / bays, 0f), new Vector2(across / bays, slope));
                    // The underside reuses the top corners shifted down and faces along −up, so
                    // Face winds it to show from below.
                    m.Face(foremost + under, apex + under, farthest + under, cusp + under, -up, Paint.Tar);
                    // This quad closes the eave edge between the top and the underside, facing
                    // outward along ±z.
                    m.Face(foremost + under, apex + under, apex, foremost, P(0f, 0f, side), Paint.Tar);
                    // End caps are drawn only on the first and last bays, facing −x and +x, to
                    // close the roof's gable ends.
                    if (k == 0)
                    {
                        m.Face(cusp + under, foremost + under, foremost, cusp, Vector3.left, Paint.CutBeam);
                    }
                    if (k == bays - 1)
                    {
                        m.Face(apex + under, farthest + under, farthest, apex, Vector3.right, Paint.CutBeam);
                    }
                    // The ridge beam is drawn only during the +1 slope pass, so each bay gets
                    // exactly one ridge piece instead of two overlapping ones.
                    if (side > 0)
                    {
                        // Ridge width follows the roof width but is capped at 0.095; for the well
                        // roof w = 1.38 gives 1.38·0.057 ≈ 0.079.
                        float ridge = Mathf.Min(0.095f, w * 0.057f);
                        m.Beam(cusp + P(0f, 0.007f, 0f), farthest + P(0f, 0.007f, 0f), ridge,
                            roof == Paint.Straw ? Paint.CutBeam : Paint.Tar, ridge * 1.2f, 255);
                    }
                }
            }
        }

        /// <summary>
        /// Draws both gable ends at x = ±w/2. Each end gets a Lime triangle from the two eave
        /// corners to the peak, Oak rafters under the rake edges, a king post, and two shorter
        /// struts that meet at 55% of the rise.
        /// </summary>
        private static void Gables(Ink m, float w, float d, float eave, float peak)
        {
            foreach (int r in new[] { -1, 1 })
            {
                float end = r * w * 0.5f;
                Vector3 foot = P(end, eave, -d * 0.5f);
                Vector3 backFoot = P(end, eave, d * 0.5f);
                Vector3 high = P(end, peak, 0f);
                // Vector3.right·r points out of the building at each end, so Tri winds the
                // triangle to face outward on both sides.
                m.Tri(foot, backFoot, high, Vector3.right * r, Paint.Lime);
                Vector3 drop = Vector3.down * 0.105f;
                // The rafters are lowered by 0.105 so they sit under the roof surface instead of
                // poking through it.
                m.Beam(foot + drop, high + drop, 0.1f, Paint.Oak, 0f, 255);
                m.Beam(backFoot + drop, high + drop, 0.1f, Paint.Oak, 0f, 255);
                Vector3 midFoot = P(end, eave, 0f);
                m.Beam(midFoot, high + drop, 0.1f, Paint.Oak, 0f, 255);
                // The struts run from ±0.29·d along the eave to a shared point on the centre line
                // at 55% of the height between eave and peak.
                m.Beam(P(end, eave, -d * 0.29f), P(end, eave + (peak - eave) * 0.55f, 0f), 0.082f, Paint.Oak, 0f, 255);
                m.Beam(P(end, eave, d * 0.29f), P(end, eave + (peak - eave) * 0.55f, 0f), 0.082f, Paint.Oak, 0f, 255);
            }
        }

        /// <summary>
        /// Builds either the inn (inn = true) or the dyer's house from one layout, scaled by
        /// separate width, depth, eave and peak values. The frame and roof are separate Inks, so
        /// they become two meshes. Doors, windows, chimney and lamp are added after them, each as
        /// its own object. The inn then adds its own extras and returns early, so the code after
        /// the inn branch runs only for the dyer.
        /// </summary>
        private static void House(Workshop shop, bool inn)
        {
            string subject = inn ? "Inn" : "Dyer";
            Ink m;
            float w = inn ? 3.6f : 2.9f;
            float d = inn ? 2.7f : 2.25f;
            float eave = inn ? 1.89f : 1.68f;
            float peak = inn ? 3.35f : 2.86f;
            // Only the dyer's house is turned (10° of yaw); everything below is placed in the
            // site's local frame, so it turns with it.
            Transform site = shop.Site(inn ? "Wayfarers Inn" : "Dyers House", inn ? -3.8f : 4.6f, inn ? 3.9f : 3.2f, inn ? 0f : 10f);
            // The collision box is centred at y = 0.84 with height 1.8, covering roughly from the
            // ground to the eaves but not the roof.
            shop.Solid(site, subject + " footprint", P(0f, 0.84f, 0f), P(w, 1.8f, d));

            // Stores eave height before any geometry is added, because Vertex copies eaveHeight
            // into every vertex at the moment it is created.
            m = new Ink(shop, site, subject + " frame", default, 0f);
            m.eaveHeight = eave;
            m.Box(P(0f, 0.1f, 0f), P(w + 0.08f, 0.32f, d + 0.08f), Paint.Stone);
            // The wall box is centred halfway between 0.21 and the eave and is eave−0.21 tall, so
            // it spans exactly y = 0.21..eave; for the inn that is centre 1.05, height 1.68.
            m.Box(P(0f, (eave + 0.21f) * 0.5f, 0f), P(w, eave - 0.21f, d), inn ? Paint.Logs : Paint.Lime);

            foreach (int sign in new[] { -1, 1 })
            {
                m.Beam(P(sign * w / 2f, 0.18f, -d / 2f), P(sign * w / 2f, eave + 0.035f, -d / 2f), 0.145f, Paint.Oak);
                m.Beam(P(sign * w / 2f, 0.18f, d / 2f), P(sign * w / 2f, eave + 0.035f, d / 2f), 0.145f, Paint.Oak);
                // Sill and top plates are drawn at two heights on every face, and stick 0.05 past
                // each corner so the plates overlap at the joints.
                foreach (float y in new[] { 0.285f, eave - 0.02f })
                {
                    m.Beam(P(-w / 2f - 0.05f, y, sign * d / 2f), P(w / 2f + 0.05f, y, sign * d / 2f), 0.132f, Paint.Oak);
                    m.Beam(P(sign * w / 2f, y, -d / 2f - 0.05f), P(sign * w / 2f, y, d / 2f + 0.05f), 0.132f, Paint.Oak);
                }
                // Only the dyer's house gets diagonal braces; each runs from near a corner at the
                // sill up toward the middle of that end wall.
                if (!inn)
                {
                    m.Beam(P(sign * w / 2f, 0.29f, -d * 0.45f), P(sign * w / 2f, eave - 0.03f, -d * 0.12f), 0.095f, Paint.Oak);
                    m.Beam(P(sign * w / 2f, 0.29f, d * 0.45f), P(sign * w / 2f, eave - 0.03f, d * 0.12f), 0.095f, Paint.Oak);
                }
            }
            foreach (float edge in new[] { -1f, 1f })
            {
                for (int i = 0; i < 5; i++)
                {
                    // Spreads five joist ends evenly across w − 0.19: i = 0 gives −(w − 0.19)/2, i
                    // = 4 gives +(w − 0.19)/2.
                    float across = (i / 4f - 0.5f) * (w - 0.19f);
                    float outward = edge * (d * 0.5f + 0.065f);
                    m.Box(P(across, eave - 0.095f, outward), P(0.14f, 0.18f, 0.17f), Paint.CutBeam);
                    m.Box(P(across, eave - 0.057f, outward + edge * 0.047f), P(0.18f, 0.12f, 0.15f), Paint.Peg);
                }
            }
            // This thin Tar slab at the eave caps the wall box, and its tone of 225 makes it a
            // little darker than full-tone Tar.
            m.Box(P(0f, eave + 0.025f, 0f), P(w, 0.148f, d), Paint.Tar, 225);

            // The gables are raised slightly above the stored eave and peak so the gable triangles
            // sit just above the wall top.
            Gables(m, w, d, eave + 0.094f, peak + 0.016f);
            m.Finish();

            m = new Ink(shop, site, subject + " roof", default, 0f);
            // The roof is 0.48 larger in both directions, giving 0.24 of overhang on every side,
            // and its eave and peak are moved 0.06 outward so it clears the gable beams.
            Roof(m, w + 0.48f, d + 0.48f, eave - 0.06f, peak + 0.06f, inn ? Paint.Slate : Paint.Clay);
            m.Finish();

            // The door's x offset is reused for the entry lamp, so the lamp stays beside the door
            // whichever house is being built.
            float door = inn ? -0.35f : 0.47f;
            Door(shop, site, subject + " door", P(door, 0f, -d / 2f - 0.012f), 0f);
            // Openings on the front and back walls sit 0.012 outside the wall plane so their faces
            // do not overlap the wall's faces. The open flag chooses shutters-and-pane or closed
            // boards, and an open window also registers a light.
            Window(shop, site, subject + " street window", P(inn ? 1.06f : -0.66f, 0.75f, -d / 2f - 0.012f), 0f, inn, 1f);
            Window(shop, site, subject + " east window", P(w / 2f + 0.012f, 0.73f, -0.08f), -90f, true, 1f);
            Window(shop, site, subject + " west window", P(-w / 2f - 0.012f, 0.74f, 0.07f), 90f, inn, 1f);
            Window(shop, site, subject + " rear shutter", P(inn ? -0.95f : -0.59f, 0.78f, d / 2f + 0.012f), 180f, false, 1f);
            Window(shop, site, subject + " back window", P(inn ? 0.93f : 0.6f, 0.81f, d / 2f + 0.012f), 180f, true, 1f);
            Chimney(shop, site, subject + " chimney", inn ? P(-1.04f, 0f, 0.5f) : P(0.8f, 0f, 0.42f), inn ? 4f : 3.43f);
            Lamp(shop, site, subject + " entry lamp", P(door + (inn ? 0.52f : -0.53f), 1.64f, -d / 2f - 0.015f));
            // The inn branch ends with a return, so none of the dyer-only additions after it are
            // built for the inn.
            if (inn)
            {
                Window(shop, site, "Inn serving hatch", P(-1.15f, 0.88f, -d / 2f - 0.012f), 0f, true, 0.82f);
                BreadShelf(shop, site, P(-1.15f, 0.67f, -d / 2f));
                Sign(shop, site, P(-1.4f, 1.88f, -d / 2f));
                // The dormer Ink is turned 90°, so its Gables and Roof, which run along local x,
                // face the street.
                Ink dormer = new Ink(shop, site, "Inn dormer", P(0.5f, 1.99f, -0.91f), 90f);
                dormer.Box(P(0.09f, 0.26f, 0f), P(0.77f, 0.52f, 0.68f), Paint.Oak);
                Gables(dormer, 0.95f, 0.68f, 0.52f, 0.88f);
                Roof(dormer, 1.04f, 0.83f, 0.54f, 0.94f, Paint.Slate);
                dormer.Finish();
                Window(shop, site, "Dormer oculus", P(0.5f, 2.07f, -1.4f), 0f, true, 0.56f);
                FlowerBox(shop, site, P(1.06f, 0.38f, -d / 2f - 0.02f));
                Delivery(shop, site);
                Barrel(shop, site, "Inn ale cask", P(1.63f, 0f, -d / 2f - 0.4f), 0.25f, 0.63f);
                return;
            }
            DyersPorch(shop, site, P(door, 0f, -d / 2f));
            Window(shop, site, "Dyer herb shutter", P(1.17f, 0.78f, -d / 2f - 0.012f), 0f, false, 0.65f);
            DyersAwning(shop, site, P(-0.68f, 1.48f, -d / 2f - 0.02f));
            DryingRack(shop, site, P(-1.25f, 0f, -d / 2f - 0.48f));
            Barrel(shop, site, "Dye vat", P(-w / 2f - 0.37f, 0f, 0.34f), 0.32f, 0.57f);
        }

        /// <summary>
        /// Builds a wall-mounted counter just below the serving hatch, with two angled Oak supports
        /// and four loaves. Each loaf is two stacked solid rings.
        /// </summary>
        private static void BreadShelf(Workshop shop, Transform site, Vector3 at)
        {
            Ink m = new Ink(shop, site, "Inn bread counter", at, 0f);
            m.Box(P(0f, 0f, -0.18f), P(0.79f, 0.07f, 0.34f), Paint.CutBeam);
            m.Box(P(0f, 0.082f, -0.33f), P(0.74f, 0.13f, 0.055f), Paint.Planter);
            foreach (float side in new[] { -1f, 1f })
            {
                m.Box(P(side * 0.356f, 0.08f, -0.18f), P(0.05f, 0.13f, 0.27f), Paint.Planter);
                m.Beam(P(side * 0.25f, -0.2f, -0.03f), P(side * 0.25f, -0.04f, -0.28f), 0.068f, Paint.Oak);
            }
            for (int i = 0; i < 4; i++)
            {
                // Loaves are spaced 0.166 apart around x = 0. The sin(i·4) term only shifts each
                // loaf a little in z, so they do not sit in a straight line.
                Vector3 loaf = P((i - 1.5f) * 0.166f, 0.12f, -0.19f + 0.042f * Mathf.Sin(i * 4));
                m.Ring(loaf, 0.102f, 0f, 0.105f, 9, Paint.Straw);
                m.Ring(loaf + Vector3.up * 0.069f, 0.072f, 0f, 0.041f, 9, Paint.Straw);
            }
            m.Finish();
        }

        /// <summary>
        /// Builds a small gabled hood over the dyer's door, in the door's own frame. Each half is a
        /// slate top, a tar underside 0.074 lower, an outer side edge and a front edge, and each
        /// half has its own bracket.
        /// </summary>
        private static void DyersPorch(Workshop shop, Transform site, Vector3 jamb)
        {
            Ink m = new Ink(shop, site, "Dyer entrance hood", jamb, 0f);
            Vector3 ridgeFront = P(0f, 2.075f, -0.64f);
            Vector3 ridgeBack = P(0f, 2.15f, 0.16f);
            Vector3 under = Vector3.down * 0.074f;
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 eaveFront = P(side * 0.57f, 1.56f, -0.64f);
                Vector3 eaveBack = P(side * 0.57f, 1.66f, 0.16f);
                Vector3 up = P(side * 0.67f, 0.74f, -0.09f).normalized;
                // whole = true maps the full tile once onto each slate half instead of repeating
                // it by size.
                m.Face(eaveFront, eaveBack, ridgeBack, ridgeFront, up, Paint.Slate, 255, true);
                m.Face(eaveFront + under, ridgeFront + under, ridgeBack + under, eaveBack + under, -up, Paint.Tar);
                m.Face(eaveFront + under, eaveBack + under, eaveBack, eaveFront, Vector3.right * side, Paint.CutBeam);
                m.Face(eaveFront, ridgeFront, ridgeFront + under, eaveFront + under, Vector3.back, Paint.CutBeam);
                m.Beam(eaveFront + under, ridgeFront + under, 0.08f, Paint.Ash);
                m.Beam(P(side * 0.39f, 1.26f, -0.04f), P(side * 0.39f, 1.59f, -0.54f), 0.088f, Paint.Oak);
            }
            m.Beam(ridgeFront, ridgeBack, 0.075f, Paint.Tar);
            m.Finish();
        }

        /// <summary>
        /// Builds a door assembly facing −z in its own frame: a Tar frame, Oak leaf, Ash jambs,
        /// Logs lintel, a DoorPanel face using the whole tile, an iron ring handle and two stone
        /// steps. The steps stick out in front of the door.
        /// </summary>
        private static void Door(Workshop shop, Transform site, string name, Vector3 at, float yaw)
        {
            Ink m = new Ink(shop, site, name, at, yaw);
            m.Box(P(0f, 0.79f, -0.025f), P(0.8f, 1.54f, 0.07f), Paint.Tar);
            m.Box(P(0f, 0.8f, -0.07f), P(0.62f, 1.4f, 0.06f), Paint.Oak);
            foreach (float x in new[] { -0.37f, 0.37f })
            {
                m.Box(P(x, 0.78f, -0.09f), P(0.085f, 1.52f, 0.12f), Paint.Ash, 221);
            }
            m.Box(P(0f, 1.57f, -0.095f), P(0.91f, 0.135f, 0.15f), Paint.Logs);
            m.Face(P(-0.31f, 0.1f, -0.105f), P(0.31f, 0.1f, -0.105f), P(0.31f, 1.5f, -0.105f), P(-0.31f, 1.5f, -0.105f),
                Vector3.back, Paint.DoorPanel, 255, true);
            // Quaternion.Euler(90, 0, 0) turns the ring's axis from up to along z, so the handle
            // ring lies flat against the door.
            m.Ring(P(0.205f, 0.8f, -0.135f), 0.054f, 0.031f, 0.024f, 10, Paint.Iron, Quaternion.Euler(90f, 0f, 0f));
            m.Box(P(0f, 0.068f, -0.21f), P(0.86f, 0.18f, 0.44f), Paint.Stone);
            m.Box(P(0f, 0.032f, -0.47f), P(0.95f, 0.095f, 0.25f), Paint.Stone, 229);
            m.Finish();
        }

        /// <summary>
        /// Builds a window in its own frame, facing −z. Every Part position and size is multiplied
        /// by scale, so smaller windows keep the same proportions. An open window shows an amber
        /// pane, mullions and folded-back shutters and registers a light; a closed one shows boards
        /// with an Ash brace and an iron strap.
        /// </summary>
        private static void Window(Workshop shop, Transform site, string name, Vector3 at, float yaw, bool open, float scale = 1f)
        {
            if (open)
            {
                // The light point is the window centre (0, 0.35, −0.13) scaled, turned by the
                // window's yaw, offset by at and then moved into world space through the site. Its
                // direction is the window's outward −z in world space.
                FordOrbitTorches.RegisterWindow(shop.world,
                    site.TransformPoint(at + Yaw(yaw) * (P(0f, 0.35f, -0.13f) * scale)),
                    site.TransformDirection(Yaw(yaw) * Vector3.back), scale);
            }
            Ink m = new Ink(shop, site, name, at, yaw);

            // Part scales both the centre and the size, so calls below can use unscaled full-size
            // numbers.
            void Part(float x, float y, float z, float w, float h, float d, Paint p, byte tone = 255)
            {
                m.Box(P(x, y, z) * scale, P(w, h, d) * scale, p, tone);
            }

            Part(0f, 0.35f, -0.04f, 0.68f, 0.71f, 0.092f, Paint.Tar);
            if (open)
            {
                Part(0f, 0.355f, -0.098f, 0.51f, 0.52f, 0.055f, Paint.Amber);
                Part(0f, 0.35f, -0.146f, 0.045f, 0.59f, 0.06f, Paint.Oak);
                Part(0f, 0.35f, -0.149f, 0.56f, 0.047f, 0.06f, Paint.Oak);
                foreach (float side in new[] { -1f, 1f })
                {
                    Part(side * 0.443f, 0.35f, -0.072f, 0.18f, 0.53f, 0.085f, Paint.Shutter);
                    float x = side * 0.443f;
                    float z = -0.116f;
                    // The shutter's front face is drawn separately with whole = true so the
                    // Shutter tile shows once, unscaled, over each leaf.
                    m.Face(P(x - 0.09f, 0.085f, z) * scale, P(x + 0.09f, 0.085f, z) * scale,
                        P(x + 0.09f, 0.615f, z) * scale, P(x - 0.09f, 0.615f, z) * scale,
                        Vector3.back, Paint.Shutter, 255, true);
                    Part(side * 0.443f, 0.2f, -0.124f, 0.17f, 0.039f, 0.03f, Paint.Iron);
                }
            }
            else
            {
                Part(0f, 0.35f, -0.104f, 0.52f, 0.54f, 0.075f, Paint.Oak, 231);
                // The brace Beam goes through m directly, so its endpoints and width are scaled by
                // hand to match the Part calls.
                m.Beam(P(-0.19f, 0.15f, -0.158f) * scale, P(0.19f, 0.55f, -0.158f) * scale, 0.066f * scale, Paint.Ash);
                Part(0f, 0.17f, -0.143f, 0.52f, 0.049f, 0.052f, Paint.Iron);
            }
            foreach (float side in new[] { -1f, 1f })
            {
                Part(side * 0.29f, 0.35f, -0.14f, 0.055f, 0.62f, 0.066f, Paint.Ash, 221);
            }
            Part(0f, 0.68f, -0.117f, 0.71f, 0.081f, 0.16f, Paint.Logs);
            Part(0f, 0.035f, -0.148f, 0.77f, 0.071f, 0.23f, Paint.Ash);
            m.Finish();
        }

        /// <summary>
        /// Builds a planter box under the inn's street window with three plants. Each plant is two
        /// crossed vertical quads painted Blossoms, and the middle plant is taller.
        /// </summary>
        private static void FlowerBox(Workshop shop, Transform site, Vector3 at)
        {
            Ink m = new Ink(shop, site, "Inn window garden", at, 0f);
            m.Box(P(0f, 0.12f, -0.14f), P(0.79f, 0.24f, 0.25f), Paint.Planter);
            m.Box(P(0f, 0.21f, -0.15f), P(0.83f, 0.066f, 0.3f), Paint.CutBeam);
            m.Box(P(0f, 0.245f, -0.15f), P(0.73f, 0.018f, 0.22f), Paint.Tar);
            for (int c = 0; c < 3; c++)
            {
                float x = (c - 1) * 0.23f;
                // The sin(c·4) term only nudges each plant forward or back a little so the three
                // are not lined up.
                float z = -0.16f + 0.023f * Mathf.Sin(c * 4f);
                // Leaves draws one upright quad centred on the plant's root, spanning ±span
                // sideways and rise upward. Its normal is span × up, so it faces across the quad.
                void Leaves(Vector3 span, float rise)
                {
                    Vector3 root = P(x, 0.24f, z);
                    m.Face(root - span, root + span, root + span + Vector3.up * rise, root - span + Vector3.up * rise,
                        Vector3.Cross(span, Vector3.up).normalized, Paint.Blossoms, 255, true);
                }
                float height = c == 1 ? 0.3f : 0.235f;
                // The first quad is angled a little differently for each plant; the second is
                // narrower, runs more along z and is 82% as tall, so the two read as a cross.
                Leaves(P(0.145f, 0f, 0.035f * (c - 1)), height);
                Leaves(P(0.045f, 0f, 0.105f), height * 0.82f);
            }
            m.Finish();
        }

        /// <summary>
        /// Builds a sloped fabric awning out of five strips, each with its own hanging valance and
        /// a pointed Woad flap, held up by two iron brackets.
        /// </summary>
        private static void DyersAwning(Workshop shop, Transform site, Vector3 at)
        {
            Ink m = new Ink(shop, site, "Dyer's woad awning", at, 0f);
            for (int i = 0; i < 5; i++)
            {
                float s0 = i / 5f;
                float s1 = (i + 1) / 5f;
                float x0 = (s0 - 0.5f) * 1.09f;
                float x1 = (s1 - 0.5f) * 1.09f;
                Vector3 lowA = P(x0, -0.13f, -0.4f);
                Vector3 lowB = P(x1, -0.13f, -0.4f);
                Vector3 highB = P(x1, 0.1f, -0.015f);
                Vector3 highA = P(x0, 0.1f, -0.015f);
                // Each strip takes one fifth of the tile horizontally (from s0, width just under
                // 0.2) and nearly its full height, so the five strips together show the awning
                // tile once across the width.
                m.Face(lowA, lowB, highB, highA, P(0f, 0.85f, -0.51f), Paint.Awning, 255, false,
                    new Vector2(s0, 0f), new Vector2(0.19998f, 0.9998f));
                Vector3 valance = P(0f, -0.06f, 0f);
                m.Face(lowA + valance, lowB + valance, lowB, lowA, Vector3.back, Paint.Woad);
                // The flap point hangs 0.11 below the valance midpoint, making a triangular
                // pennant under each strip.
                m.Tri(lowA + valance, lowB + valance, (lowA + lowB) * 0.5f + P(0f, -0.11f, 0f), Vector3.back, Paint.Woad);
            }
            foreach (float x in new[] { -0.54f, 0.54f })
            {
                m.Beam(P(x, -0.25f, -0.018f), P(x, -0.14f, -0.39f), 0.032f, Paint.Iron);
            }
            m.Finish();
        }

        /// <summary>
        /// Builds a brick stack from y = 1.58 up to top, with a stone band, a wider brick cap, four
        /// stone lips and a dark flue opening.
        /// </summary>
        private static void Chimney(Workshop shop, Transform site, string name, Vector3 at, float top)
        {
            Ink m = new Ink(shop, site, name, at, 0f);
            // Centre (top + 1.58)/2 and height top − 1.58 make the stack span exactly 1.58..top;
            // for the inn, top = 4 gives centre 2.79 and height 2.42.
            m.Box(P(0f, (top + 1.58f) * 0.5f, 0f), P(0.43f, top - 1.58f, 0.47f), Paint.Brick);
            m.Box(P(0f, top - 0.24f, 0f), P(0.46f, 0.065f, 0.51f), Paint.Stone, 218);
            m.Box(P(0f, top - 0.087f, 0f), P(0.54f, 0.115f, 0.57f), Paint.Brick, 241);
            foreach (float side in new[] { -1f, 1f })
            {
                m.Box(P(side * 0.209f, top, 0f), P(0.103f, 0.085f, 0.56f), Paint.Stone);
                m.Box(P(0f, top, side * 0.222f), P(0.32f, 0.087f, 0.117f), Paint.Stone);
            }
            // The flue is a thin Tar slab just below the top with tone 139, much darker than the
            // surrounding stone.
            m.Box(P(0f, top - 0.006f, 0f), P(0.32f, 0.02f, 0.343f), Paint.Tar, 139);
            m.Finish();
        }

        /// <summary>
        /// Builds a wall lamp on a bracket that reaches out along −z, with an amber box for the
        /// glass, iron bands and four corner rods.
        /// </summary>
        private static void Lamp(Workshop shop, Transform site, string name, Vector3 at)
        {
            // The registered point is the centre of the amber box below, moved into world space,
            // so the light sits in the glass.
            FordOrbitTorches.RegisterLamp(shop.world, site.TransformPoint(at + P(0f, -0.29f, -0.22f)));
            Ink m = new Ink(shop, site, name, at, 0f);
            m.Box(P(0f, 0f, -0.11f), P(0.053f, 0.058f, 0.27f), Paint.Iron);
            m.Beam(P(0f, -0.13f, -0.018f), P(0f, 0f, -0.22f), 0.034f, Paint.Iron);
            m.Beam(P(0f, 0f, -0.22f), P(0f, -0.143f, -0.22f), 0.029f, Paint.Iron);
            m.Box(P(0f, -0.29f, -0.22f), P(0.135f, 0.185f, 0.133f), Paint.Amber);
            foreach (float y in new[] { -0.395f, -0.187f })
            {
                m.Box(P(0f, y, -0.22f), P(0.196f, 0.043f, 0.178f), Paint.Iron);
            }
            foreach (float x in new[] { -0.07f, 0.07f })
            {
                foreach (float z in new[] { -0.282f, -0.158f })
                {
                    m.Box(P(x, -0.29f, z), P(0.019f, 0.21f, 0.019f), Paint.Iron);
                }
            }
            m.Finish();
        }

        /// <summary>
        /// Builds a hanging sign: an iron arm, an oak brace, two hangers and an oak board lying in
        /// the y-z plane. Each broad side of the board gets a Swan face with whole = true.
        /// </summary>
        private static void Sign(Workshop shop, Transform site, Vector3 at)
        {
            Ink m = new Ink(shop, site, "Inn sign", at, 0f);
            m.Beam(P(0f, 0f, -0.015f), P(0f, 0f, -0.74f), 0.079f, Paint.Iron);
            m.Beam(P(0f, -0.28f, -0.005f), P(0f, -0.02f, -0.4f), 0.052f, Paint.Oak);
            foreach (float z in new[] { -0.33f, -0.64f })
            {
                m.Beam(P(0f, -0.025f, z), P(0f, -0.2f, z), 0.034f, Paint.Iron);
            }
            m.Box(P(0f, -0.43f, -0.49f), P(0.085f, 0.49f, 0.51f), Paint.Oak);
            // Each face sits just outside half the board's 0.085 thickness. Its z corners are
            // swapped per side, so the quads face +x and −x.
            foreach (int side in new[] { -1, 1 })
            {
                float x = side * 0.046f;
                float z0 = -0.49f - side * 0.235f;
                float z1 = -0.49f + side * 0.235f;
                m.Face(P(x, -0.655f, z0), P(x, -0.655f, z1), P(x, -0.21f, z1), P(x, -0.21f, z0),
                    Vector3.right * side, Paint.Swan, 255, true);
            }
            m.Finish();
        }

        /// <summary>
        /// Builds a barrel of radius r and height h as solid oak rings plus two hollow iron hoops,
        /// then adds a square collision box around it.
        /// </summary>
        private static void Barrel(Workshop shop, Transform site, string name, Vector3 at, float r, float h)
        {
            Ink m = new Ink(shop, site, name, at, 0f);
            // The main stave ring covers the middle 70% of the height; the slightly narrower base
            // and top rings fill in the remaining ends.
            m.Ring(P(0f, h * 0.5f, 0f), r, 0f, h * 0.7f, 12, Paint.Oak);
            m.Ring(P(0f, h * 0.085f, 0f), r * 0.91f, 0f, h * 0.17f, 12, Paint.Oak);
            m.Ring(P(0f, h * 0.92f, 0f), r * 0.91f, 0f, h * 0.16f, 12, Paint.Logs);
            foreach (float band in new[] { 0.22f, 0.74f })
            {
                // Hoops are slightly larger than the staves, with an inner radius below r, so they
                // read as bands around the barrel.
                m.Ring(P(0f, h * band, 0f), r + 0.009f, r - 0.04f, 0.042f, 12, Paint.Iron);
            }
            m.Finish();
            // The collision box is r·1.65 wide on both sides; for the ale cask r = 0.25 that is
            // 0.4125.
            shop.Solid(site, name + " footprint", at + Vector3.up * h * 0.5f, P(r * 1.65f, h, r * 1.65f));
        }

        /// <summary>
        /// Builds the inn's grain sacks and log cradle as two Inks. Each gets its own collision
        /// box, placed at a hand-set site position that does not follow the meshes exactly.
        /// </summary>
        private static void Delivery(Workshop shop, Transform site)
        {
            Ink sacks = new Ink(shop, site, "Inn grain delivery", P(-1.26f, 0f, -1.74f), 0f);
            // Bag builds a sack as a surface of revolution: seven profile rows give height and
            // radius as fractions of height and width, and each row is sampled at ten angles. Each
            // neighbouring pair of rows and angles becomes one quad.
            void Bag(Vector3 centre, float width, float height, float yaw)
            {
                Quaternion turn = Yaw(yaw);
                // heights and radii are read in pairs by row index, so both arrays must keep the
                // same length.
                float[] heights = { 0f, 0.14f, 0.48f, 0.77f, 0.9f, 0.97f, 1f };
                float[] radii = { 0.77f, 0.97f, 1f, 0.79f, 0.27f, 0.24f, 0.38f };
                Vector3 Point(int row, int step)
                {
                    // Ten steps of π/5 cover a full turn, and step 10 lands on angle 2π, the same
                    // point as step 0, which closes the seam.
                    float angle = step * Mathf.PI / 5f;
                    // A small three-lobed wobble of ±5.5% makes the sack uneven around its side.
                    float bulge = 1f + 0.055f * Mathf.Sin(angle * 3f + 0.8f);
                    float radius = width * radii[row] * bulge;
                    // Only the last row, the tied tuft, gets a twice-per-turn vertical ripple.
                    float tuft = row == heights.Length - 1 ? 0.035f * Mathf.Sin(angle * 2f) : 0f;
                    // The x term leans higher rows slightly toward +x before the sack's yaw is
                    // applied, and the 0.7 factor squashes it front to back.
                    return centre + turn * P(radius * Mathf.Cos(angle) + heights[row] * 0.033f,
                        heights[row] * height + tuft, radius * 0.7f * Mathf.Sin(angle));
                }
                for (int row = 0; row < heights.Length - 1; row++)
                {
                    for (int step = 0; step < 10; step++)
                    {
                        Vector3 a = Point(row, step);
                        Vector3 b = Point(row, step + 1);
                        Vector3 c = Point(row + 1, step + 1);
                        Vector3 d = Point(row + 1, step);
                        // The normal is taken from the quad's own edges, so it follows the curved
                        // sack surface without a hand-written direction.
                        Vector3 normal = Vector3.Cross(d - a, b - a).normalized;
                        // Rows 0–3 are the sack body, textured with explicit UV slices so MealSack
                        // wraps around once in five-step repeats. Row 4 is the Straw tie and row 5
                        // the Lime tuft.
                        if (row <= 3)
                        {
                            Vector2 from = new Vector2(step * 0.2f, heights[row]);
                            // step·7 % 20 binds as (step·7) % 20, so tones vary from 234 to 253
                            // from one column to the next.
                            sacks.Face(a, b, c, d, normal, Paint.MealSack, (byte)(234 + step * 7 % 20), false,
                                from, new Vector2(0.2f, heights[row + 1] - heights[row]));
                        }
                        else
                        {
                            sacks.Face(a, b, c, d, normal, row == 4 ? Paint.Straw : Paint.Lime);
                        }
                        // The first row also gets a fan down to the base centre, which closes the
                        // bottom.
                        if (row == 0)
                        {
                            sacks.Tri(a, b, centre, Vector3.down, Paint.Lime);
                        }
                        // The last quad row gets a fan to a point near the top, closing the tuft;
                        // the 0.033 matches the lean applied to the highest row.
                        if (row == heights.Length - 2)
                        {
                            sacks.Tri(c, d, centre + P(0.033f, height - 0.03f, 0f), Vector3.up, Paint.Lime);
                        }
                    }
                }
            }
            Bag(P(-0.12f, 0f, 0.06f), 0.255f, 0.62f, -13f);
            Bag(P(0.16f, 0f, -0.13f), 0.202f, 0.45f, 20f);
            sacks.Finish();
            shop.Solid(site, "Grain sacks", P(-1.25f, 0.24f, -1.77f), P(0.67f, 0.51f, 0.44f));

            // The log cradle holds five lying logs: three on the bottom layer and two sitting in
            // the gaps above them.
            Ink wood = new Ink(shop, site, "Inn wood cradle", P(2.03f, 0f, 0.6f), 0f);
            // Euler(90, 0, 0) turns each ring's axis from up to along local z, so every log lies
            // lengthwise along z.
            Quaternion lying = Quaternion.Euler(90f, 0f, 0f);
            for (int i = 0; i < 5; i++)
            {
                // i = 0..2 gives x = −0.19, 0, 0.19 on the lower layer; i = 3, 4 give −0.095 and
                // 0.095, halfway between those.
                float x = (i < 3 ? i - 1 : i - 3.5f) * 0.19f;
                float y = i < 3 ? 0.15f : 0.31f;
                float z = 0.028f * Mathf.Sin(11 * i);
                wood.Ring(P(x, y, z), 0.098f, 0f, 0.83f, 8, Paint.Tar, lying);
                // The end-grain discs sit at ±0.423, just past the log's half length of 0.415, so
                // they cover both ends.
                wood.Ring(P(x, y, z - 0.423f), 0.093f, 0f, 0.014f, 8, Paint.Endgrain, lying);
                wood.Ring(P(x, y, z + 0.423f), 0.093f, 0f, 0.014f, 8, Paint.Endgrain, lying);
            }
            foreach (float z in new[] { -0.26f, 0.27f })
            {
                wood.Beam(P(-0.34f, 0.052f, z), P(0.36f, 0.052f, z), 0.084f, Paint.Oak);
                wood.Beam(P(0.32f, 0.045f, z), P(0.37f, 0.44f, z), 0.066f, Paint.Oak);
            }
            wood.Finish();
            shop.Solid(site, "Split wood", P(2.05f, 0.22f, 0.6f), P(0.64f, 0.48f, 0.89f));
        }

        /// <summary>
        /// Builds a two-post drying frame with three hanging skeins in alternating Madder and Woad.
        /// Each skein is a front fold, a slightly darker back fold and a loop over the rail.
        /// </summary>
        private static void DryingRack(Workshop shop, Transform site, Vector3 at)
        {
            Ink m = new Ink(shop, site, "Dyer skeins", at, 0f);
            foreach (float x in new[] { -0.39f, 0.39f })
            {
                m.Beam(P(x, 0f, 0.03f), P(x, 1.21f, 0f), 0.074f, Paint.Oak);
            }
            m.Beam(P(-0.46f, 1.19f, 0f), P(0.46f, 1.19f, 0f), 0.084f, Paint.Oak);
            foreach ((float x, Paint dye) in new[] { (-0.23f, Paint.Madder), (0.035f, Paint.Woad), (0.23f, Paint.Madder) })
            {
                m.Box(P(x, 0.89f, -0.06f), P(0.16f, 0.55f, 0.072f), dye);
                m.Box(P(x, 0.98f, 0.036f), P(0.16f, 0.4f, 0.058f), dye, 225);
                m.Box(P(x, 1.155f, -0.008f), P(0.16f, 0.08f, 0.14f), dye);
            }
            m.Finish();
            shop.Solid(site, "Drying frame", at + P(0f, 0.5f, 0f), P(0.85f, 1f, 0.17f));
        }

        /// <summary>
        /// Builds an open-fronted woodshed, turned 180°, as a single Ink: four posts on stone pads,
        /// a log back wall and side wall, a front beam with braces, a straw roof, a pyramid of
        /// logs, a work bench with tools, and a hanging rack. Collision comes from separate boxes
        /// for the back wall, woodpile, bench and the two posts on the +x side.
        /// </summary>
        private static void Shelter(Workshop shop)
        {
            Transform site = shop.Site("Woodcutters Shed", -4.7f, -4.5f, 180f);
            Ink m = new Ink(shop, site, "Shed posts and split logs");
            foreach (float x in new[] { -1.15f, 1.15f })
            {
                foreach (float z in new[] { -0.78f, 0.78f })
                {
                    m.Beam(P(x, 0f, z), P(x, 1.58f, z), 0.144f, Paint.Oak);
                    m.Box(P(x, 0.1f, z), P(0.2f, 0.21f, 0.2f), Paint.Stone);
                }
            }
            m.Box(P(0f, 0.71f, 0.8f), P(2.4f, 1.47f, 0.12f), Paint.Logs);
            m.Box(P(-1.15f, 0.58f, 0f), P(0.11f, 1.17f, 1.56f), Paint.Logs);
            m.Beam(P(-1.15f, 1.5f, -0.78f), P(1.15f, 1.5f, -0.78f), 0.14f, Paint.Oak);
            foreach (float x in new[] { -1.15f, 1.15f })
            {
                m.Beam(P(x, 1.04f, -0.78f), P(x * 0.64f, 1.5f, -0.78f), 0.1f, Paint.Oak);
                m.Beam(P(x, 1.05f, -0.78f), P(x, 1.52f, -0.28f), 0.085f, Paint.Oak);
            }
            // Roof is drawn into the same Ink as the posts, so the shed becomes a single mesh.
            Roof(m, 2.76f, 2.08f, 1.57f, 2.16f, Paint.Straw);
            Quaternion lying = Quaternion.Euler(90f, 0f, 0f);
            // Each layer has one log fewer and is shifted 0.105 along x, giving 5 + 4 + 3 + 2 = 14
            // logs stacked as a pyramid.
            for (int layer = 0; layer < 4; layer++)
            {
                for (int i = 0; i < 5 - layer; i++)
                {
                    float x = -0.94f + layer * 0.105f + i * 0.224f;
                    float y = 0.12f + layer * 0.193f;
                    float z = -0.11f + 0.034f * Mathf.Sin(layer * 3 + i * 5);
                    m.Ring(P(x, y, z), 0.113f, 0f, 1.03f, 9, Paint.Oak, lying);
                    // End grain is drawn only on the −z end of each log, the end facing the shed's
                    // open front.
                    m.Ring(P(x, y, z - 0.521f), 0.104f, 0f, 0.012f, 9, Paint.Endgrain, lying);
                }
            }
            m.Box(P(0.58f, 0.54f, -0.34f), P(0.98f, 0.135f, 0.51f), Paint.DoorPanel);
            foreach (float x in new[] { 0.16f, 0.99f })
            {
                foreach (float z in new[] { -0.52f, -0.15f })
                {
                    m.Box(P(x, 0.255f, z), P(0.095f, 0.51f, 0.093f), Paint.Peg);
                }
            }
            m.Box(P(0.56f, 0.4f, -0.53f), P(0.9f, 0.105f, 0.08f), Paint.Planter);
            m.Box(P(0.67f, 0.17f, -0.27f), P(0.44f, 0.29f, 0.34f), Paint.Shutter);
            m.Box(P(0.64f, 0.639f, -0.36f), P(0.28f, 0.072f, 0.12f), Paint.CutBeam);
            m.Beam(P(0.7f, 0.64f, -0.36f), P(0.8f, 0.73f, -0.36f), 0.06f, Paint.CutBeam);
            foreach (float x in new[] { 0.28f, 0.87f })
            {
                m.Beam(P(x, 1.5f, -0.78f), P(x, 1.12f, -0.78f), 0.031f, Paint.Ash);
            }
            m.Box(P(0.53f, 1.08f, -0.78f), P(0.6f, 0.135f, 0.039f), Paint.Iron);
            m.Box(P(0.89f, 1.1f, -0.78f), P(0.15f, 0.12f, 0.058f), Paint.Madder);
            // Six small iron triangles along the bottom of the iron bar hang below it like teeth.
            for (int i = 0; i < 6; i++)
            {
                float x = 0.23f + 0.094f * i;
                m.Tri(P(x, 1.016f, -0.801f), P(x + 0.09f, 1.016f, -0.801f), P(x + 0.065f, 0.978f, -0.801f), Vector3.back, Paint.Iron);
            }
            m.Finish();
            shop.Solid(site, "Shed back wall", P(0f, 0.72f, 0.8f), P(2.4f, 1.5f, 0.13f));
            shop.Solid(site, "Shed wood pile", P(-0.56f, 0.43f, 0f), P(1.31f, 0.94f, 1.68f));
            shop.Solid(site, "Carpenter's bench", P(0.58f, 0.3f, -0.34f), P(0.98f, 0.61f, 0.51f));
            foreach (float z in new[] { -0.78f, 0.78f })
            {
                shop.Solid(site, "Shed oak post", P(1.15f, 0.74f, z), P(0.17f, 1.5f, 0.17f));
            }
        }

        /// <summary>
        /// Builds the well as one Ink: a hollow stone curb, a ring of 13 separate coping stones, a
        /// dark water disc, two posts with braces, a windlass with rope and crank, a slate canopy
        /// from Roof, and a bucket. A single square collision box covers the curb.
        /// </summary>
        private static void Well(Workshop shop)
        {
            Transform site = shop.Site("Ford Well", 2.3f, -2.6f, 0f);
            Ink m = new Ink(shop, site, "Well curb and windlass");
            // inner > 0 makes the curb a hollow tube with inner walls and annular top and bottom
            // faces, instead of a capped cylinder.
            m.Ring(P(0f, 0.27f, 0f), 0.59f, 0.405f, 0.6f, 14, Paint.Stone);
            m.Ring(P(0f, 0.554f, 0f), 0.625f, 0.395f, 0.1f, 13, Paint.Tar);
            for (int i = 0; i < 13; i++)
            {
                // Each stone covers its 1/13 of the circle from 0.027 to 0.973 of its slot,
                // leaving a narrow gap between neighbours.
                float a0 = (i + 0.027f) * 2f * Mathf.PI / 13f;
                float a1 = (i + 0.973f) * 2f * Mathf.PI / 13f;
                // The top height of each stone varies by ±0.01 so the coping does not look
                // perfectly level.
                float top = 0.639f + 0.01f * Mathf.Sin(i * 2.47f);
                Vector3 dir0 = P(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                Vector3 dir1 = P(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                Vector3 high = Vector3.up * top;
                Vector3 low = Vector3.up * 0.553f;
                Vector3 outer0 = dir0 * 0.641f;
                Vector3 outer1 = dir1 * 0.641f;
                Vector3 inner0 = dir0 * 0.385f;
                Vector3 inner1 = dir1 * 0.385f;
                // (i·17) % 24 varies the tone from stone to stone within 232..255.
                byte tone = (byte)(232 + i * 17 % 24);
                Vector3 outward = (dir0 + dir1).normalized;
                m.Face(high + outer0, high + outer1, high + inner1, high + inner0, Vector3.up, Paint.Coping, tone, true);
                m.Face(low + outer0, low + outer1, high + outer1, high + outer0, outward, Paint.Coping, tone, true);
                // The inner face always uses tone 214, darker than the top and outer faces.
                m.Face(low + inner1, low + inner0, high + inner0, high + inner1, -outward, Paint.Coping, 214, true);
                // The two end faces use normals perpendicular to each stone's edge direction, up ×
                // dir0 and dir1 × up, so they face away from the stone along the ring.
                m.Face(low + inner0, low + outer0, high + outer0, high + inner0, Vector3.Cross(Vector3.up, dir0), Paint.Stone);
                m.Face(low + outer1, low + inner1, high + inner1, high + outer1, Vector3.Cross(dir1, Vector3.up), Paint.Stone);
            }
            // The water disc is a thin capped ring near the ground with tone 154; null keeps it
            // upright.
            m.Ring(P(0f, 0.028f, 0f), 0.4f, 0f, 0.03f, 14, Paint.Tar, null, 154);
            foreach (float x in new[] { -0.45f, 0.45f })
            {
                m.Beam(P(x, 0.34f, 0.01f), P(x, 1.53f, 0f), 0.103f, Paint.Ash, 0f, 223);
                m.Beam(P(x, 1.19f, 0f), P(x, 1.48f, -0.28f), 0.062f, Paint.Oak);
            }
            // Euler(0, 0, 90) turns a ring's axis from up to along x, so the windlass and the rope
            // drum run between the posts.
            Quaternion axle = Quaternion.Euler(0f, 0f, 90f);
            m.Ring(P(0f, 1.13f, 0f), 0.072f, 0f, 1.18f, 10, Paint.Oak, axle);
            m.Ring(P(0f, 1.13f, 0f), 0.115f, 0f, 0.285f, 12, Paint.Straw, axle);
            m.Beam(P(0.61f, 1.13f, 0f), P(0.61f, 0.97f, 0.12f), 0.043f, Paint.Iron);
            m.Beam(P(0.61f, 0.97f, 0.12f), P(0.75f, 0.97f, 0.12f), 0.051f, Paint.Oak);
            m.Beam(P(0.025f, 1.15f, -0.105f), P(0.025f, 0.52f, -0.105f), 0.031f, Paint.Straw);
            Roof(m, 1.38f, 0.93f, 1.47f, 1.82f, Paint.Slate);
            m.Ring(P(0.024f, 0.477f, -0.107f), 0.107f, 0.084f, 0.173f, 10, Paint.Oak);
            m.Finish();
            shop.Solid(site, "Well curb", P(0f, 0.31f, 0f), P(1.03f, 0.65f, 1.03f));
        }

        /// <summary>
        /// Builds a market cart as one Ink: bed, three tiers of side and back boards, corner
        /// stakes, shafts, an iron axle, two spoked wheels and some load. The bed and each shaft
        /// get their own collision box.
        /// </summary>
        private static void Wagon(Workshop shop)
        {
            Transform site = shop.Site("Market Cart", 5.2f, -3.3f, -26f);
            Ink m = new Ink(shop, site, "Cart bed and wheels");
            m.Box(P(0f, 0.51f, 0f), P(0.97f, 0.14f, 1.58f), Paint.Oak);
            for (int i = 0; i < 3; i++)
            {
                float y = 0.62f + i * 0.14f;
                foreach (float x in new[] { -0.48f, 0.48f })
                {
                    // Board tone rises 9 per tier, from 227 to 245, so the stacked boards are told
                    // apart.
                    m.Box(P(x, y, 0f), P(0.069f, 0.118f, 1.62f), Paint.Logs, (byte)(227 + i * 9));
                }
                m.Box(P(0f, y, 0.76f), P(0.92f, 0.115f, 0.066f), Paint.Logs);
            }
            foreach (float x in new[] { -0.46f, 0.46f })
            {
                foreach (float z in new[] { -0.73f, 0.73f })
                {
                    m.Beam(P(x, 0.47f, z), P(x, 1f, z), 0.084f, Paint.Oak);
                }
                m.Beam(P(x * 0.75f, 0.49f, 0.58f), P(x * 0.74f, 0.2f, -1.72f), 0.079f, Paint.Oak);
            }
            Quaternion axle = Quaternion.Euler(0f, 0f, 90f);
            m.Ring(P(0f, 0.41f, 0.13f), 0.066f, 0f, 1.53f, 10, Paint.Iron, axle);
            foreach (float x in new[] { -0.645f, 0.645f })
            {
                // Each wheel is an Ash felloe ring, an iron tyre just outside it and a solid hub.
                // All three are hollow or short rings on the axle, which lies along x.
                m.Ring(P(x, 0.41f, 0.13f), 0.396f, 0.325f, 0.098f, 16, Paint.Ash, axle);
                m.Ring(P(x, 0.41f, 0.13f), 0.408f, 0.38f, 0.108f, 16, Paint.Iron, axle);
                m.Ring(P(x, 0.41f, 0.13f), 0.105f, 0f, 0.15f, 10, Paint.Oak, axle);
                // Eight spokes at π/4 steps reach radius 0.354 in the y-z plane, stopping short of
                // the felloe's inner radius of 0.325 plus its thickness.
                for (int spoke = 0; spoke < 8; spoke++)
                {
                    float angle = spoke * Mathf.PI / 4f;
                    m.Beam(P(x, 0.41f, 0.13f), P(x, 0.41f + Mathf.Cos(angle) * 0.354f, 0.13f + Mathf.Sin(angle) * 0.354f), 0.044f, Paint.Ash);
                }
            }
            m.Box(P(-0.14f, 0.78f, 0.39f), P(0.47f, 0.43f, 0.5f), Paint.Oak, 239);
            m.Box(P(-0.14f, 0.81f, 0.12f), P(0.47f, 0.06f, 0.035f), Paint.Ash);
            m.Box(P(0.16f, 0.73f, -0.24f), P(0.36f, 0.32f, 0.49f), Paint.Straw);
            m.Beam(P(0.16f, 0.885f, -0.47f), P(0.16f, 0.885f, 0.002f), 0.039f, Paint.Tar);
            m.Finish();
            shop.Solid(site, "Cart bed", P(0f, 0.53f, 0f), P(1.36f, 0.97f, 1.58f));
            foreach (float x in new[] { -0.35f, 0.35f })
            {
                shop.Solid(site, "Cart shafts", P(x, 0.28f, -1.17f), P(0.1f, 0.44f, 1.04f));
            }
        }

        /// <summary>
        /// Builds a fence whose posts follow the terrain. Post positions are local offsets from the
        /// site. Between consecutive posts it draws two rails and adds a collision box rotated to
        /// that span.
        /// </summary>
        private static void Fence(Workshop shop, string name, float x, float z, Vector3[] points)
        {
            // The site is created with yaw 0, so each local offset can be added straight to the
            // world x and z when sampling the ground.
            Transform site = shop.Site(name, x, z, 0f);
            Ink m = new Ink(shop, site, name + " rails and posts");
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 post = points[i];
                // Sets the post's local y to the terrain height at its world position minus the
                // site height, so the post's foot lands on the ground.
                post.y = shop.world.Surface(x + post.x, z + post.z) - site.position.y;
                // The adjusted point is written back into the caller's array, so the next span's
                // rails start from this post's ground height.
                points[i] = post;
                // sin(i·7) varies post heights by ±0.032 so the tops are not level.
                float height = 0.81f + 0.032f * Mathf.Sin(i * 7);
                m.Beam(post - Vector3.up * 0.045f, post + Vector3.up * height, 0.129f, Paint.Oak);
                m.Ring(post + Vector3.up * height, 0.091f, 0f, 0.035f, 8, Paint.Endgrain);
                if (i != 0)
                {
                    Vector3 previous = points[i - 1];
                    m.Beam(previous + Vector3.up * 0.24f, post + Vector3.up * 0.24f, 0.095f, Paint.Oak, 0.11f, 255);
                    m.Beam(previous + Vector3.up * 0.59f, post + Vector3.up * 0.6f, 0.097f, Paint.Ash, 0.115f, 226);
                    Vector3 span = post - previous;
                    // Atan2(x, z) gives the span's heading measured from +z, which turns the
                    // collision box's length (its z size) along the rail. For example, a span
                    // straight along +x gives 90°.
                    float yaw = Mathf.Atan2(span.x, span.z) * Mathf.Rad2Deg;
                    shop.Solid(site, name + " rail span", (post + previous) * 0.5f + Vector3.up * 0.37f,
                        P(0.16f, 0.77f, span.magnitude + 0.11f), yaw);
                }
            }
            m.Finish();
        }

        /// <summary>
        /// Holds state shared by every drawing in one Populate call: the target world, the one
        /// material every mesh renderer uses, and the list that collects every finished mesh.
        /// </summary>
        private sealed class Workshop
        {
            public readonly FordOrbitWorld world;
            public readonly Material ink;
            /// <summary>
            /// The same list instance is handed to FordOrbitWorkshopAssets, so meshes added by
            /// Finish later appear in that component too.
            /// </summary>
            public readonly List<Mesh> drawings = new List<Mesh>();

            public Workshop(FordOrbitWorld world)
            {
                this.world = world;
                // The texture's filter mode is set to Point so individual tiles stay sharp instead
                // of being blurred together.
                ink = new Material(Resources.Load<Shader>("FordOrbit/WorkshopInk"));
                ink.name = "Village carpenter's paint";
                ink.mainTexture = Resources.Load<Texture2D>("FordOrbit/Workshop");
                ink.mainTexture.filterMode = FilterMode.Point;
                FordOrbitWorkshopAssets assets = world.Root.gameObject.AddComponent<FordOrbitWorkshopAssets>();
                assets.material = ink;
                assets.meshes = drawings;
            }

            /// <summary>
            /// Creates an empty object under world.Root at (x, z) with its height taken from
            /// world.Surface, so every building stands on the terrain.
            /// </summary>
            public Transform Site(string name, float x, float z, float yaw = 0f)
            {
                Transform site = new GameObject(name).transform;
                site.SetParent(world.Root, false);
                // Parenting with worldPositionStays = false is followed by setting the world
                // position and rotation directly, so the final placement does not depend on Root's
                // transform.
                site.position = P(x, world.Surface(x, z), z);
                site.rotation = Yaw(yaw);
                return site;
            }

            /// <summary>
            /// Converts a site-local box centre to world space and adds the site's world yaw to the
            /// box's own yaw before handing it to the world.
            /// </summary>
            public void Solid(Transform site, string name, Vector3 local, Vector3 size, float yaw = 0f)
            {
                world.PlaceSolidBox(name, site.TransformPoint(local), size, site.eulerAngles.y + yaw);
            }
        }

        /// <summary>
        /// Collects one mesh's geometry in parallel vertex lists, all in the local frame of a new
        /// child object of the site. Face, Tri, Box, Beam and Ring only append to these lists;
        /// Finish builds the Mesh and attaches the renderer. Each Ink in this file is finished
        /// exactly once after all of its drawing calls.
        /// </summary>
        private sealed class Ink
        {
            private readonly Workshop shop;
            private readonly Transform group;
            /// <summary>
            /// Copied into every vertex as it is added; only the house frame Ink sets it, and all
            /// other Inks leave it at 0.
            /// </summary>
            public float eaveHeight;
            /// <summary>
            /// Converts metres to UV units when texture size follows geometry: a 2 m edge gets
            /// 2·0.594 = 1.188 UV.
            /// </summary>
            private const float TileRepeatsPerMetre = 0.594f;
            private readonly List<Vector3> pos = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<Vector4> paints = new List<Vector4>();
            private readonly List<Color32> tones = new List<Color32>();
            private readonly List<int> indices = new List<int>();

            public Ink(Workshop shop, Transform site, string name, Vector3 local = default, float yaw = 0f)
            {
                this.shop = shop;
                group = new GameObject(name).transform;
                group.SetParent(site, false);
                group.localPosition = local;
                group.localRotation = Yaw(yaw);
            }

            /// <summary>
            /// Appends one vertex to all five lists together, so each index refers to matching
            /// entries in every list.
            /// </summary>
            private void Vertex(Vector3 p, Vector3 facing, Vector2 tex, Paint paint, byte tone)
            {
                pos.Add(p);
                normals.Add(facing);
                uv.Add(tex);
                // UV channel 1 carries the paint ordinal in x, 1 in y only for Amber, and the
                // Ink's eaveHeight in z.
                paints.Add(new Vector4((int)paint, paint == Paint.Amber ? 1f : 0f, eaveHeight, 0f));
                tones.Add(new Color32(tone, tone, tone, 255));
            }

            /// <summary>
            /// Adds a quad a-b-c-d as two triangles. Its texture either covers the whole tile
            /// (whole), or is sized by the a-b and a-d edge lengths, unless from and span set it
            /// explicitly. Winding is taken from the supplied normal, so callers may list corners
            /// in either direction.
            /// </summary>
            public void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Paint tile,
                byte tone = 255, bool whole = false, Vector2? from = null, Vector2? span = null)
            {
                int first = pos.Count;
                // The 0.9998 extent keeps the UVs just inside one tile so filtering cannot pick up
                // the neighbouring tile.
                Vector2 size = whole
                    ? new Vector2(0.9998f, 0.9998f)
                    : new Vector2(Vector3.Distance(a, b), Vector3.Distance(a, d)) * TileRepeatsPerMetre;
                Vector2 start = from ?? Vector2.zero;
                // An explicit span overrides both the whole and the length-based size.
                size = span ?? size;
                Vertex(a, normal, start, tile, tone);
                Vertex(b, normal, start + new Vector2(size.x, 0f), tile, tone);
                Vertex(c, normal, start + size, tile, tone);
                Vertex(d, normal, start + new Vector2(0f, size.y), tile, tone);
                // If the geometric normal of a-b-c points the same way as the given normal, the
                // quad keeps its corner order; otherwise both triangles are reversed. A zero dot
                // product keeps the original order.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) >= 0f)
                {
                    indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                    return;
                }
                indices.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }

            /// <summary>
            /// Adds a single triangle whose winding follows outward the same way as Face. Unlike
            /// Face, a zero dot product here takes the reversed order.
            /// </summary>
            public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 outward, Paint tile)
            {
                int first = pos.Count;
                Vertex(a, outward, Vector2.zero, tile, 255);
                Vertex(b, outward, new Vector2(Vector3.Distance(a, b) * TileRepeatsPerMetre, 0f), tile, 255);
                // c's u is halfway along the a-b edge, and its v comes from c's height above a,
                // which suits upright triangles such as gables.
                Vertex(c, outward, new Vector2(Vector3.Distance(a, b) * TileRepeatsPerMetre * 0.5f, (c.y - a.y) * TileRepeatsPerMetre), tile, 255);
                indices.Add(first);
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) > 0f)
                {
                    indices.Add(first + 1);
                    indices.Add(first + 2);
                    return;
                }
                indices.Add(first + 2);
                indices.Add(first + 1);
            }

            /// <summary>
            /// Adds a six-sided box centred at center with the given size along the axes of basis
            /// (identity if null). Amber boxes use the whole tile on every side.
            /// </summary>
            public void Box(Vector3 center, Vector3 size, Paint paint, byte tone = 255, Quaternion? basis = null)
            {
                // Side builds one face at center + offset, stretching ±span by ±rise. The span
                // direction is chosen per side so the texture's u runs consistently around the
                // box.
                void Side(Vector3 offset, Vector3 span, Vector3 rise, Vector3 normal)
                {
                    Vector3 mid = center + offset;
                    Face(mid - span - rise, mid + span - rise, mid + span + rise, mid - span + rise,
                        normal, paint, tone, paint == Paint.Amber);
                }
                Quaternion rot = basis ?? Quaternion.identity;
                Vector3 x = rot * Vector3.right * size.x * 0.5f;
                Vector3 y = rot * Vector3.up * size.y * 0.5f;
                Vector3 z = rot * Vector3.forward * size.z * 0.5f;
                Side(-z, x, y, rot * Vector3.back);
                Side(z, -x, y, rot * Vector3.forward);
                Side(-x, -z, y, rot * Vector3.left);
                Side(x, z, y, rot * Vector3.right);
                Side(y, x, z, rot * Vector3.up);
                Side(-y, x, -z, rot * Vector3.down);
            }

            /// <summary>
            /// Draws a rectangular bar from a to b as a box whose local y runs along b − a. width
            /// is the x size, and depth is the z size or, when 0 or less, equals width for a square
            /// section.
            /// </summary>
            public void Beam(Vector3 a, Vector3 b, float width, Paint paint = Paint.Oak, float depth = 0f, byte tone = 255)
            {
                Box((a + b) * 0.5f, P(width, Vector3.Distance(a, b), depth > 0f ? depth : width), paint, tone,
                    Quaternion.FromToRotation(Vector3.up, b - a));
            }

            /// <summary>
            /// Adds a prism with the given number of sides around the basis's up axis, centred at
            /// centre and height tall. With inner &gt; 0 it becomes a tube with inner wall and
            /// annular ends; otherwise each end is closed by triangle fans.
            /// </summary>
            public void Ring(Vector3 centre, float radius, float inner, float height, int sides, Paint tile,
                Quaternion? basis = null, byte tone = 255)
            {
                Quaternion rot = basis ?? Quaternion.identity;

                // One fan triangle from the hub to two rim directions; its winding follows outward
                // by the same dot-product test as Tri.
                void Cap(Vector3 hub, Vector3 a, Vector3 b, Vector3 outward)
                {
                    int first = pos.Count;
                    Vertex(hub, outward, new Vector2(0.5f, 0.5f), tile, tone);
                    Vertex(hub + a * radius, outward, Tex(a), tile, tone);
                    Vertex(hub + b * radius, outward, Tex(b), tile, tone);
                    indices.Add(first);
                    if (Vector3.Dot(Vector3.Cross(a, b), outward) > 0f)
                    {
                        indices.Add(first + 1);
                        indices.Add(first + 2);
                        return;
                    }
                    indices.Add(first + 2);
                    indices.Add(first + 1);
                }

                Vector3 Radial(int n)
                {
                    // Radial(sides) returns the same direction as Radial(0), which closes the
                    // loop.
                    float angle = n * 2 * Mathf.PI / sides;
                    return rot * P(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                }

                // Maps a rim direction back into the ring's own frame and onto a disc of radius
                // 0.499 centred at (0.5, 0.5) in UV space, so cap textures stay upright in the
                // ring's frame.
                Vector2 Tex(Vector3 direction)
                {
                    Vector3 t = Quaternion.Inverse(rot) * direction;
                    return new Vector2(0.5f + 0.499f * t.x, 0.5f + 0.499f * t.z);
                }

                Vector3 axis = rot * Vector3.up;
                Vector3 top = centre + axis * height * 0.5f;
                Vector3 bottom = centre - axis * height * 0.5f;
                // The texture repeats a whole number of times around the ring, at least once.
                // Example: for the well curb, radius 0.59 gives 2π·0.59·0.594 ≈ 2.20, which rounds
                // to 2; over 14 sides that is about 0.143 UV per side.
                float repeats = Mathf.Max(1f, Mathf.Round(2f * Mathf.PI * radius * TileRepeatsPerMetre));
                Vector2 span = new Vector2(repeats / sides, height * TileRepeatsPerMetre);
                for (int i = 0; i < sides; i++)
                {
                    Vector3 a = Radial(i);
                    Vector3 b = Radial(i + 1);
                    Vector3 outward = (a + b).normalized;
                    Face(bottom + a * radius, bottom + b * radius, top + b * radius, top + a * radius, outward, tile, tone, false,
                        new Vector2(i * span.x, 0f), span);
                    // The inner wall lists its points in reversed order and faces −outward, so it
                    // shows from inside the tube.
                    if (inner > 0f)
                    {
                        Face(bottom + b * inner, bottom + a * inner, top + a * inner, top + b * inner, -outward, tile, tone);
                        Face(top + a * inner, top + b * inner, top + b * radius, top + a * radius, axis, tile, tone);
                        Face(bottom + b * inner, bottom + a * inner, bottom + a * radius, bottom + b * radius, -axis, tile, tone);
                    }
                    else
                    {
                        // The bottom cap swaps a and b and uses −axis, so both caps face away from
                        // the ring.
                        Cap(top, a, b, axis);
                        Cap(bottom, b, a, -axis);
                    }
                }
            }

            /// <summary>
            /// Copies the collected lists into a new Mesh, attaches it with the shop's shared
            /// material to the group object, and records it in the shop's drawing list.
            /// </summary>
            public void Finish()
            {
                Mesh mesh = new Mesh { name = group.name + " joinery" };
                mesh.SetVertices(pos);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uv);
                mesh.SetUVs(1, paints);
                mesh.SetColors(tones);
                // The true argument makes Unity recalculate bounds from the triangles, which the
                // renderer needs for culling.
                mesh.SetTriangles(indices, 0, true);
                group.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                group.gameObject.AddComponent<MeshRenderer>().sharedMaterial = shop.ink;
                shop.drawings.Add(mesh);
            }
        }
    }
}
