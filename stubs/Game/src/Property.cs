// Stand-in for the game: owned properties (Property and the derived types the mod names) and the
// employees that wait at their idle points. Compiled twice: ScheduleOne.* (Mono, serialized fields)
// and, with IL2CPP, Il2CppScheduleOne.* (Il2Cpp, fields seen as properties, Il2Cpp list and array).
#if IL2CPP
namespace Il2CppScheduleOne.Property
#else
namespace ScheduleOne.Property
#endif
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
#if IL2CPP
    using Il2CppScheduleOne.Employees;
    using IdleArray = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
    using PropertyList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Property.Property>;
    using EmployeeList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Employees.Employee>;
#else
    using ScheduleOne.Employees;
    using IdleArray = UnityEngine.Transform[];
    using PropertyList = System.Collections.Generic.List<ScheduleOne.Property.Property>;
    using EmployeeList = System.Collections.Generic.List<ScheduleOne.Employees.Employee>;
#endif

    public class Property : MonoBehaviour
    {
#if IL2CPP
        public static PropertyList OwnedProperties { get; set; } = new PropertyList();
        public string PropertyName { get; set; }
        public string PropertyCode { get; set; }
        public int EmployeeCapacity { get; set; }
        public IdleArray EmployeeIdlePoints { get; set; } = new IdleArray(0);
#else
        public static PropertyList OwnedProperties = new PropertyList();
        public string PropertyName;
        public string PropertyCode;
        public int EmployeeCapacity;
        public IdleArray EmployeeIdlePoints = new Transform[0];
#endif
        public EmployeeList Employees { get; } = new EmployeeList();

        public bool HasRoom => Employees.Count < EmployeeCapacity;

        // Every property in the scene belongs to the player; staff loaded with it take their places.
        protected virtual void Awake()
        {
            if (!OwnedProperties.Contains(this)) OwnedProperties.Add(this);
            SeatEmployees();
        }

        void OnDestroy() => OwnedProperties.Remove(this);

        public static Property FindOwned(string code)
        {
            foreach (var p in OwnedProperties)
                if (p != null && string.Equals(p.PropertyCode, code, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        // Hiring respects the capacity; staff loaded from a save (AddEmployee) may exceed it.
        public Employee Hire(string employeeType)
        {
            if (!HasRoom) return null;
            var e = AddEmployee(employeeType);
            SeatEmployees();
            return e;
        }

        public Employee AddEmployee(string employeeType)
        {
            var go = new GameObject(employeeType + " " + (Employees.Count + 1) + " (" + PropertyName + ")");
            var e = go.AddComponent<Employee>();
            e.EmployeeType = employeeType;
            Employees.Add(e);
            return e;
        }

        // Each employee keeps a point nobody before it holds; the others take the first free point,
        // sharing one only when there are more employees than points.
        public void SeatEmployees()
        {
            var points = new List<Transform>();
            if (EmployeeIdlePoints != null) foreach (var t in EmployeeIdlePoints) if (t != null) points.Add(t);
            var used = new HashSet<Transform>();
            for (int i = 0; i < Employees.Count; i++)
            {
                var e = Employees[i];
                if (e == null) continue;
                var cur = e.WaitOutside.IdlePoint;
                if (cur != null && points.Contains(cur) && used.Add(cur)) continue;
                Transform free = points.Find(p => !used.Contains(p)) ?? (points.Count > 0 ? points[i % points.Count] : null);
                if (free != null) { used.Add(free); e.transform.position = free.position; e.transform.rotation = free.rotation; }
                e.WaitOutside.IdlePoint = free;
            }
        }
    }

    public class Bungalow : Property
    {
        protected override void Awake() => base.Awake();
    }

    public class Business : Property
    {
        protected override void Awake() => base.Awake();
    }

    public class Manor : Property
    {
        protected override void Awake() => base.Awake();
    }

    // The rooms below finish setting up on Start: staff doubled up on a point spread out over the
    // points the room has by then.
    public class Sweatshop : Property
    {
        void Start() => SeatEmployees();
    }

    public class RV : Property
    {
        void Start() => SeatEmployees();
    }

    public class MotelRoom : Property
    {
        void Start() => SeatEmployees();
    }

    // The office's name comes with its save data a moment after the scene has loaded.
    public class SewerOffice : Property
    {
        const float NameDelaySeconds = 1f;
        string pendingName;
        float nameAt;

        protected override void Awake()
        {
            pendingName = PropertyName;
            PropertyName = null;
            nameAt = Time.time + NameDelaySeconds;
            base.Awake();
        }

        void Update()
        {
            if (pendingName == null || Time.time < nameAt) return;
            PropertyName = pendingName;
            pendingName = null;
        }
    }
}

#if IL2CPP
namespace Il2CppScheduleOne.Employees
#else
namespace ScheduleOne.Employees
#endif
{
    using UnityEngine;

    public class Employee : MonoBehaviour
    {
        public string EmployeeType;
        public WaitOutsideBehaviour WaitOutside { get; } = new WaitOutsideBehaviour();
    }

    public class WaitOutsideBehaviour
    {
        public Transform IdlePoint { get; set; }
    }
}
