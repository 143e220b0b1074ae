using System.Threading.Tasks;

namespace System.Reflection
{
    /// <summary>
    /// A proxy of an interface whose calls go to an <see cref="IMethodInvoker"/>, chosen by the
    /// method's return type: Task to InvokeAsync, Task&lt;T&gt; to InvokeAsyncT, any other to Invoke.
    /// </summary>
    public class DispatchProxyAsync : DispatchProxy
    {
        private static readonly MethodInfo InvokeAsyncTMethod = typeof(IMethodInvoker).GetMethod(nameof(IMethodInvoker.InvokeAsyncT));

        private IMethodInvoker _invoker;

        public static T Create<T>(IMethodInvoker invoker) where T : class
        {
            var proxy = Create<T, DispatchProxyAsync>();
            ((DispatchProxyAsync)(object)proxy)._invoker = invoker;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var returnType = targetMethod.ReturnType;
            if (returnType == typeof(Task))
            {
                return _invoker.InvokeAsync(targetMethod, args);
            }

            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                return InvokeAsyncTMethod.MakeGenericMethod(returnType.GetGenericArguments()[0])
                    .Invoke(_invoker, BindingFlags.DoNotWrapExceptions, null, new object[] {targetMethod, args}, null);
            }

            return _invoker.Invoke(targetMethod, args);
        }
    }
}
