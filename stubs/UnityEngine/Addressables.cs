// Stand-in for Unity's Addressables load handles (UnityEngine.ResourceManagement): a handle that is done once a result is handed in.
#pragma warning disable
namespace UnityEngine.ResourceManagement.AsyncOperations { public struct AsyncOperationHandle<TObject> {
        readonly bool valid;
        public AsyncOperationHandle(TObject result) { Result = result; IsDone = true; valid = true; }
        public bool IsDone { get; }
        public TObject Result { get; }
        public bool IsValid() => valid;
} }
