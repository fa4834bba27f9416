/*
 * Works out new key arrays and delay-link lists for an axis where "child" keys copy the value of
 * an origin key. Remove and Prepare copy the links they keep instead of changing the caller's
 * list, and return a KalDelayPlan for the caller to Commit. Remove deletes a key and removes it
 * from every link. Prepare runs an edit through KalKeyMath.Edit and rebuilds the origin's link
 * from the keys that edit added. Synchronize copies each origin's value onto its children. Keys
 * and links are matched by exact float equality of times, so stored times must match bit for bit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CraftSettings {
    public static class KalDelayMath {
        public static KalDelayPlan Remove(KalPoint[] source, int index, List<KalDelayLink> links) {
            if (index < 0 || index >= source.Length) {
                throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
            }
            float time = source[index].time;
            // Links whose origin is the removed key go with it. For example, removing the key at
            // 0.5 drops a link with origin 0.5, and turns a link with origin 0.2 and children
            // {0.5, 0.7} into one with children {0.7}.
            var kept = links.Where(delegate (KalDelayLink l) {
                return l.origin != time;
            }).Select(delegate (KalDelayLink l) {
                return l.Copy();
            }).ToList();
            foreach (KalDelayLink link in kept) {
                link.children.RemoveAll(delegate (float t) { return t == time; });
            }
            // A link with no children left carries nothing, so it is discarded.
            kept.RemoveAll(delegate (KalDelayLink l) {
                return l.children.Count == 0;
            });
            return new KalDelayPlan {
                points = KalKeyMath.Linearize(source.Where(delegate (KalPoint p, int i) {
                    return i != index;
                }).ToArray()),
                links = kept
            };
        }

        public static KalDelayPlan Prepare(KalPoint[] source, int index,
            float time, float value, float? delay, float length, List<KalDelayLink> links) {
            // The index is not bounds-checked here, so the caller must pass a valid one.
            float original = source[index].time;
            // A child key's time and value follow its origin, so editing one directly is refused.
            if (links.Any(delegate (KalDelayLink l) {
                return l.children.Contains(original);
            })) {
                throw new ArgumentException("지연 키의 값과 시간은 원본 키에서 수정하세요.");
            }
            KalDelayLink old = links.FirstOrDefault(delegate (KalDelayLink l) {
                return l.origin == original;
            });
            // The old link's children are left out so the edit sees the curve without them; the
            // link is rebuilt from whatever the edit produces.
            KalPoint[] baseline = source.Where(delegate (KalPoint p) {
                return old == null || !old.children.Contains(p.time);
            }).ToArray();
            int baseIndex = Array.FindIndex(baseline, delegate (KalPoint p) {
                return p.time == original;
            });
            // A null delay argument keeps the existing link's delay; with no existing link it
            // means no delay.
            float? effectiveDelay = delay ?? (old == null ? null : (float?)old.delay);
            KalPoint[] edited = KalKeyMath.Edit(baseline, baseIndex, time, value, effectiveDelay, length);
            if (old != null) {
                HashSet<float> originalTimes = new HashSet<float>(baseline.Where(delegate (KalPoint p) {
                    return p.time != original;
                }).Select(delegate (KalPoint p) {
                    return p.time;
                }));
                // Keeps the moved key, the other baseline keys, and added keys only on a side
                // where the old link had children. For example, with origin 0.5 and only the child
                // 0.6, any added key before the new time is dropped.
                edited = KalKeyMath.Linearize(edited.Where(delegate (KalPoint p) {
                    return p.time == time || originalTimes.Contains(p.time) || (p.time < time
                        ? old.children.Any(delegate (float t) { return t < original; })
                        : old.children.Any(delegate (float t) { return t > original; }));
                }).ToArray());
            }
            var output = links.Where(delegate (KalDelayLink l) {
                return l != old;
            }).Select(delegate (KalDelayLink l) {
                return l.Copy();
            }).ToList();
            // The new link's children are the keys the edit added: those neither at the new time
            // nor among the other baseline times. If there are none, no link is recorded.
            if (effectiveDelay != null) {
                HashSet<float> existing = new HashSet<float>(baseline.Where(delegate (KalPoint p) {
                    return p.time != original;
                }).Select(delegate (KalPoint p) {
                    return p.time;
                }));
                var next = new KalDelayLink {
                    origin = time,
                    delay = effectiveDelay.Value,
                    children = edited.Where(delegate (KalPoint p) {
                        return p.time != time && !existing.Contains(p.time);
                    }).Select(delegate (KalPoint p) {
                        return p.time;
                    }).ToList()
                };
                if (next.children.Count > 0) {
                    output.Add(next);
                }
            }
            return new KalDelayPlan { points = edited, links = output };
        }

        public static KalPoint[] Synchronize(KalPoint[] source, List<KalDelayLink> links) {
            KalPoint[] output = (KalPoint[])source.Clone();
            foreach (KalDelayLink link in links) {
                int origin = Array.FindIndex(output, delegate (KalPoint p) {
                    return p.time == link.origin;
                });
                if (origin < 0) {
                    continue;
                }
                // Every key whose time is in the link's children takes the origin's value. Links
                // are applied in list order, so a key listed under several origins ends with the
                // last one's value.
                for (int i = 0; i < output.Length; i++) {
                    if (link.children.Contains(output[i].time)) {
                        output[i].value = output[origin].value;
                    }
                }
            }
            return KalKeyMath.Linearize(output);
        }
    }
}
