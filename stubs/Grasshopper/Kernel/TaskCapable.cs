// Stand-in for Grasshopper (the host program): GH_TaskCapableComponent, which solves in a pre-solve pass that starts tasks and a pass that collects them. Not the real SDK.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Grasshopper.Kernel
{
    public abstract partial class GH_TaskCapableComponent<T> : GH_Component
    {
        private List<Task<T>> m_byIteration;
        private CancellationTokenSource m_cancel = new CancellationTokenSource();

        protected GH_TaskCapableComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        protected bool InPreSolve { get; set; }
        protected List<Task<T>> TaskList { get; } = new List<Task<T>>();
        protected CancellationToken CancelToken => m_cancel.Token;

        /// <summary>
        /// Pre-solve pass: every iteration with InPreSolve true (the component starts a task, or adds null, to TaskList);
        /// then waits for the tasks; then every iteration again with InPreSolve false, where GetSolveResults gives each
        /// iteration's task result.
        /// </summary>
        internal override void SolveAllIterations()
        {
            TaskList.Clear();
            m_byIteration = null;
            InPreSolve = false;
            var byIteration = new List<Task<T>>();
            InPreSolve = true;
            foreach (var da in Iterations())
            {
                int before = TaskList.Count;
                SafeSolve(da);
                byIteration.Add(TaskList.Count > before ? TaskList[TaskList.Count - 1] : null);
            }
            InPreSolve = false;
            try { Task.WaitAll(TaskList.Where(t => t != null).ToArray()); }
            catch (System.AggregateException) { }
            m_byIteration = byIteration;
            base.SolveAllIterations();
            m_byIteration = null;
            TaskList.Clear();
        }

        /// <summary>This iteration's task result; false when there is no task for it. A failed task throws its exception here.</summary>
        protected bool GetSolveResults(IGH_DataAccess da, out T result)
        {
            result = default(T);
            if (m_byIteration == null || da.Iteration >= m_byIteration.Count) return false;
            var task = m_byIteration[da.Iteration];
            if (task == null || task.IsCanceled) return false;
            if (task.IsFaulted) ExceptionDispatchInfo.Capture(task.Exception.InnerException).Throw();
            result = task.Result;
            return true;
        }
    }
}
