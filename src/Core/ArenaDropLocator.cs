/*
 * Chooses a landing point for a dropped item or shrine by casting random downward rays from the
 * upper part of the camera view and judging what they hit. On each ray, the first hit that passes
 * the checks is scored: it must be solid, not a player, not named with the "SV_" prefix, face
 * mostly upward, lie inside a vertical band, have room above it and sit at least 5 units from
 * earlier drops. The best score across all rays wins. If no ray yields a spot, random open points
 * are tried, then a fixed point above the view centre, so the method always returns true.
 */
using System.Collections.Generic;
using GallaTro.Compat;
using UnityEngine;

namespace GallaTro.Core
{
    internal static class ArenaDropLocator
    {
        /// <summary>
        /// existingPositions may be null. skyTopY is set before any search, 3.5 units above the top
        /// edge of the view.
        /// </summary>
        public static bool TryFindDropPosition(List<Vector2> existingPositions, bool isShrine, out Vector2 landingPos, out float skyTopY)
        {
            Camera camera = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
            // These defaults apply only when no camera exists: a 60 by 36 area centred at the
            // origin.
            float halfHeight = 18f;
            float halfWidth = 30f;
            Vector2 center = Vector2.zero;

            if (camera != null)
            {
                halfHeight = camera.orthographicSize;
                // An orthographic size of 18 at a 16:9 aspect gives a half-width of 32.
                halfWidth = halfHeight * camera.aspect;
                center = new Vector2(camera.transform.position.x, camera.transform.position.y);
            }

            skyTopY = center.y + halfHeight + 3.5f;
            // With halfHeight 18 and centre y 0, candidates must lie between y -12.96 and 11.16,
            // within 72% of the half-width on either side.
            float left = center.x - (halfWidth * 0.72f);
            float right = center.x + (halfWidth * 0.72f);
            float minY = center.y - (halfHeight * 0.72f);
            float maxY = center.y + (halfHeight * 0.62f);
            // Lifts the landing point above the surface, with more clearance for shrines.
            float offset = isShrine ? 1.35f : 0.95f;
            Vector2 bestPosition = Vector2.zero;
            float bestScore = float.NegativeInfinity;
            bool found = false;
            // Living positions are gathered once, so every candidate is scored against the same
            // set.
            List<Vector2> alivePlayerPositions = new List<Vector2>();

            if (PlayerManager.instance != null && PlayerManager.instance.players != null)
            {
                foreach (Player player in PlayerManager.instance.players)
                {
                    if (RoundsCompat.IsPlayerAlive(player))
                    {
                        alivePlayerPositions.Add(player.transform.position);
                    }
                }
            }

            for (int attempt = 0; attempt < 26; attempt++)
            {
                float randomX = Random.Range(left, right);
                // Origins sit 0.2 to 0.85 half-heights above centre. The ray length of 1.75
                // half-heights reaches at least 0.9 half-heights below centre, past minY.
                float probeY = Random.Range(center.y + (halfHeight * 0.2f), center.y + (halfHeight * 0.85f));
                Vector2 probeOrigin = new Vector2(randomX, probeY);

                RaycastHit2D[] hits = Physics2D.RaycastAll(probeOrigin, Vector2.down, halfHeight * 1.75f);
                foreach (RaycastHit2D hit in hits)
                {
                    if (hit.collider == null || hit.collider.isTrigger)
                    {
                        continue;
                    }

                    if (hit.collider.GetComponentInParent<Player>() != null)
                    {
                        continue;
                    }

                    string hitName = hit.collider.gameObject.name;
                    if (hitName.StartsWith("SV_"))
                    {
                        continue;
                    }

                    // A flat floor has normal.y of 1, so this rejects walls and slopes steeper
                    // than about 49 degrees.
                    if (hit.normal.y < 0.65f)
                    {
                        continue;
                    }

                    Vector2 candidate = hit.point + new Vector2(0f, offset);
                    if (candidate.y < minY || candidate.y > maxY)
                    {
                        continue;
                    }

                    // A 1.4-unit box raised 0.25 checks for room at the spot: any collider in it
                    // blocks, except triggers and player colliders.
                    bool blocked = false;
                    foreach (Collider2D blockingCollider in Physics2D.OverlapBoxAll(candidate + new Vector2(0f, 0.25f), new Vector2(1.4f, 1.4f), 0f))
                    {
                        if (blockingCollider != null && !blockingCollider.isTrigger && blockingCollider.GetComponentInParent<Player>() == null) blocked = true;
                    }
                    if (blocked)
                    {
                        continue;
                    }

                    bool tooClose = false;
                    if (existingPositions != null)
                    {
                        for (int i = 0; i < existingPositions.Count; i++)
                        {
                            if (Vector2.Distance(existingPositions[i], candidate) < 5f)
                            {
                                tooClose = true;
                                break;
                            }
                        }
                    }

                    if (tooClose)
                    {
                        continue;
                    }

                    float comfort = 0f;
                    // A candidate 4 units from the view centre loses 1.4, and the random jitter of
                    // up to 1.2 can reorder close candidates.
                    comfort -= Vector2.Distance(candidate, center) * 0.35f;
                    comfort += Random.Range(-1.2f, 1.2f);

                    // With fewer than two living players, no player terms apply.
                    if (alivePlayerPositions.Count >= 2)
                    {
                        float nearestPlayer = float.MaxValue;
                        float farthestPlayer = 0f;
                        for (int i = 0; i < alivePlayerPositions.Count; i++)
                        {
                            float distance = Vector2.Distance(candidate, alivePlayerPositions[i]);
                            if (distance < nearestPlayer)
                            {
                                nearestPlayer = distance;
                            }
                            if (distance > farthestPlayer)
                            {
                                farthestPlayer = distance;
                            }
                        }

                        if (nearestPlayer < 2.6f)
                        {
                            comfort -= 8f;
                        }
                        // With nearest and farthest distances of 3 and 10, the spot gets no
                        // proximity penalty and a fairness penalty of 2.8.
                        comfort -= (farthestPlayer - nearestPlayer) * 0.4f;
                    }

                    // Both branches break, so only the first qualifying hit of each ray is
                    // considered and surfaces below it are never tried.
                    if (comfort <= bestScore)
                    {
                        break;
                    }

                    bestScore = comfort;
                    bestPosition = candidate;
                    found = true;
                    break;
                }
            }

            if (found)
            {
                landingPos = bestPosition;
                return true;
            }

            // Up to 16 random points are tried, within 70% of the search band around the view
            // centre, and the first whose 1.8-unit box is empty or holds only triggers is taken.
            for (int fallbackAttempt = 0; fallbackAttempt < 16; fallbackAttempt++)
            {
                Vector2 fallback = new Vector2(
                    Random.Range(center.x + (left - center.x) * 0.7f, center.x + (right - center.x) * 0.7f),
                    Random.Range(center.y - (halfHeight * 0.25f), center.y + (halfHeight * 0.35f))
                );

                bool open = true;
                foreach (Collider2D candidateCollider in Physics2D.OverlapBoxAll(fallback, new Vector2(1.8f, 1.8f), 0f))
                {
                    if (candidateCollider != null && !candidateCollider.isTrigger) open = false;
                }
                if (open)
                {
                    landingPos = fallback;
                    return true;
                }
            }

            // This last resort is not checked for overlap.
            landingPos = center + new Vector2(0f, 1.5f);
            return true;
        }
    }
}
