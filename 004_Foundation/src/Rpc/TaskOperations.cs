using System;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;
using Foundation.Annotations;

namespace Foundation.Rpc
{
    /// <summary>
    /// Carries the operations of a contract that return Task or Task&lt;T&gt; as plain operations with
    /// the task's result on the wire. Mono's WCF does not know the task-based pattern: it would
    /// serialize the Task itself. Applied to an endpoint before it opens, on the service's and the
    /// client's side alike: the service completes the task before it replies, the client gets a
    /// completed task.
    /// </summary>
    public sealed class TaskOperations : IOperationBehavior
    {
        private readonly Type _resultType;

        private TaskOperations(Type resultType)
        {
            _resultType = resultType;
        }

        public static void Apply([NotNull] ServiceEndpoint endpoint)
        {
            foreach (var operation in Check.NotNull(endpoint, nameof(endpoint)).Contract.Operations)
            {
                var returnType = operation.SyncMethod?.ReturnType;
                if (returnType == null || !typeof(Task).IsAssignableFrom(returnType))
                {
                    continue;
                }

                var resultType = returnType.IsGenericType ? returnType.GetGenericArguments()[0] : typeof(void);
                operation.Messages[1].Body.ReturnValue.Type = resultType;
                operation.Behaviors.Add(new TaskOperations(resultType));
            }
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            dispatchOperation.Invoker = new CompletingInvoker(dispatchOperation.Invoker);
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
            clientOperation.Formatter = new CompletedTaskFormatter(clientOperation.Formatter, _resultType);
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(OperationDescription operationDescription)
        {
        }

        private sealed class CompletingInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker _inner;

            public CompletingInvoker(IOperationInvoker inner)
            {
                _inner = inner;
            }

            public bool IsSynchronous => true;

            public object[] AllocateInputs() => _inner.AllocateInputs();

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                var task = (Task) _inner.Invoke(instance, inputs, out outputs);
                try
                {
                    task.GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    // Wrapped as the reflection invoker wraps a thrown exception: Mono's dispatcher
                    // replies with a fault only for a TargetInvocationException.
                    throw new TargetInvocationException(ex);
                }

                var type = task.GetType();
                return type.IsGenericType && type.GetGenericArguments()[0].Name != "VoidTaskResult" ? type.GetProperty(nameof(Task<object>.Result)).GetValue(task) : null;
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) => throw new NotSupportedException();

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) => throw new NotSupportedException();
        }

        private sealed class CompletedTaskFormatter : IClientMessageFormatter
        {
            private readonly IClientMessageFormatter _inner;
            private readonly Type _resultType;

            public CompletedTaskFormatter(IClientMessageFormatter inner, Type resultType)
            {
                _inner = inner;
                _resultType = resultType;
            }

            public Message SerializeRequest(MessageVersion messageVersion, object[] parameters) => _inner.SerializeRequest(messageVersion, parameters);

            public object DeserializeReply(Message message, object[] parameters)
            {
                var result = _inner.DeserializeReply(message, parameters);
                if (_resultType == typeof(void))
                {
                    return Task.FromResult(0);
                }

                var source = Activator.CreateInstance(typeof(TaskCompletionSource<>).MakeGenericType(_resultType));
                source.GetType().GetMethod(nameof(TaskCompletionSource<object>.SetResult)).Invoke(source, new[] {result});
                return source.GetType().GetProperty(nameof(TaskCompletionSource<object>.Task)).GetValue(source);
            }
        }
    }
}
