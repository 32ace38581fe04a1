using Xunit;

// 設定（GlobalObject_002.Instance）とフォームを共有するため、テストは順に実行する
[assembly: CollectionBehavior(DisableTestParallelization = true)]
