/*
 * Builds a proxy for ISample with DispatchProxyAsync.Create and a recording invoker, then calls
 * each interface method. The test expects a plain return type to go to Invoke, Task to InvokeAsync
 * and Task<T> to InvokeAsyncT, with each result passed back to the caller.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class DispatchProxyAsyncTests
    {
        public interface ISample
        {
            int Count();

            Task RunAsync();

            Task<string> NameAsync();
        }

        [Fact]
        public async Task CallsGoToTheInvokerByReturnType()
        {
            var invoker = new Invoker();
            var proxy = DispatchProxyAsync.Create<ISample>(invoker);

            Assert.Equal(1, proxy.Count());
            await proxy.RunAsync();
            Assert.Equal("NameAsync", await proxy.NameAsync());

            // Calls keeps the order of arrival, so this also checks one invoker call per proxy
            // call, in the order made.
            Assert.Equal(new[] {"Invoke Count", "InvokeAsync RunAsync", "InvokeAsyncT NameAsync"}, invoker.Calls);
        }

        private class Invoker : IMethodInvoker
        {
            public List<string> Calls { get; } = new List<string>();

            public object Invoke(MethodInfo targetMethod, object[] args)
            {
                Calls.Add("Invoke " + targetMethod.Name);
                // Count expects 1 back through the proxy, boxed as object.
                return 1;
            }

            public Task InvokeAsync(MethodInfo targetMethod, object[] args)
            {
                Calls.Add("InvokeAsync " + targetMethod.Name);
                return Task.CompletedTask;
            }

            public Task<T> InvokeAsyncT<T>(MethodInfo targetMethod, object[] args)
            {
                Calls.Add("InvokeAsyncT " + targetMethod.Name);
                // Casting through object lets the name come back as T; this only works because
                // NameAsync uses T = string.
                return Task.FromResult((T)(object)targetMethod.Name);
            }
        }
    }
}
