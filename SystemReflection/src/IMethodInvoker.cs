/*
 * Declares one contract for running a reflected method call with its argument array, in
 * synchronous, untyped-task and typed-task forms.
 */
using System.Threading.Tasks;

namespace System.Reflection
{
    /// <summary>
    /// 用法：
    /// MethodInfo.Invoke => DispatchProxyAsync.Invoke
    /// MethodInfo.InvokeAsync => DispatchProxyAsync.InvokeAsync
    /// MethodInfo.InvokeAsyncT => DispatchProxyAsync.InvokeAsyncT
    /// </summary>
    public interface IMethodInvoker
    {
        object Invoke(MethodInfo targetMethod, object[] args);

        Task InvokeAsync(MethodInfo targetMethod, object[] args);

        /// <summary>
        /// No parameter uses T, so callers must name T explicitly.
        /// </summary>
        Task<T> InvokeAsyncT<T>(MethodInfo targetMethod, object[] args);
    }
}
