// Stand-in for UnityEngine.AI (NavMesh, NavMeshAgent) and UnityEngine.Events: the ground is walkable and an
// agent walks straight to its destination; written for this mod's stand-in host, not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The floor under the point, within maxDistance, is walkable.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Physics.Raycast(sourcePosition + Vector3.up * 0.5f, Vector3.down, out var floor, maxDistance + 0.5f, 2305, QueryTriggerInteraction.Ignore))
                return false;
            hit = new NavMeshHit { position = floor.point, normal = floor.normal, distance = floor.distance - 0.5f, hit = true };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 _destination;
        public float speed = 3.5f, stoppingDistance;
        public bool isStopped, hasPath;
        public Vector3 velocity;
        public bool isOnNavMesh => isActiveAndEnabled;
        public Vector3 destination => hasPath ? _destination : transform.position;

        /// <summary>
        /// Succeeds at once and never fails, where Unity may compute the path over later frames.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            _destination = target;
            hasPath = true;
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasPath = false;
            return true;
        }

        public void ResetPath() => hasPath = false;

        void Update()
        {
            velocity = Vector3.zero;
            if (!hasPath || isStopped) return;
            var from = transform.position;
            var to = Vector3.MoveTowards(from, _destination, speed * Time.deltaTime);
            if (Vector3.Distance(to, _destination) <= stoppingDistance) to = from;
            var step = to - from;
            velocity = step / Mathf.Max(Time.deltaTime, 1e-4f);
            transform.position = to;
            step.y = 0f;
            if (step.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(step);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (var call in _calls.ToArray()) call(arg0); }
    }
}
