/*
 * Tests reference counting in Repository and SingleValueRepository. GetOrAdd returns the instance
 * already held and adds one count. Release lowers the count and disposes and drops the value once
 * the count reaches zero. Dispose disposes every held value once, whatever its count. Counted
 * tallies its Dispose calls so the tests can see each disposal.
 */
using System;
using Quanotra.Collections;
using Xunit;

namespace Quanotra.Tests.Library
{
	public class RepositoryTests
	{
		[Fact]
		public void RepositoriesShareOneValueUntilItsLastRelease()
		{
			var repository = new Repository<string, Counted>();
			var first = repository.GetOrAdd("a", k => new Counted());
			Assert.Same(first, repository.GetOrAdd("a", k => new Counted()));

			// After two GetOrAdd calls, the first Release returns the value with one count left
			// and does not dispose it.
			Assert.Same(first, repository.Release("a", out var count));
			Assert.Equal(1, count);
			Assert.True(repository.ContainsKey("a") && first.Disposals == 0);
			repository.Release("a", out count);
			Assert.Equal(0, count);
			Assert.True(!repository.ContainsKey("a") && first.Disposals == 1);
			// Once the key is gone, the factory runs again and gives a new instance.
			Assert.NotSame(first, repository.GetOrAdd("a", k => new Counted()));

			var single = new SingleValueRepository<Counted>();
			var value = single.GetOrAdd(() => new Counted());
			Assert.Same(value, single.GetOrAdd(() => new Counted()));
			single.Release(value);
			Assert.True(single.Contains(value) && value.Disposals == 0);
			single.Release(value);
			Assert.True(single.Count == 0 && value.Disposals == 1);
		}

		[Fact]
		public void ReleaseOfUnknownValuesChangesNothing()
		{
			var repository = new Repository<string, Counted>();
			Assert.Null(repository.Release("none", out var count));
			Assert.Equal(0, count);

			var single = new SingleValueRepository<Counted>();
			var value = single.GetOrAdd(() => new Counted());
			// Releasing an instance other than the held one throws and leaves the held value in
			// place.
			Assert.Throws<ArgumentException>(() => single.Release(new Counted()));
			Assert.Same(value, single.Value);

			var loose = new Counted();
			// Releasing a value that no repository holds returns 0 and does not dispose it.
			Assert.Equal(0, loose.Release());
			Assert.Equal(0, loose.Disposals);
		}

		[Fact]
		public void DisposeDisposesHeldValuesWhateverTheirCount()
		{
			var repository = new Repository<int, Counted>();
			var a = repository.GetOrAdd(1, k => new Counted());
			var b = repository.GetOrAdd(2, k => new Counted());
			// Key 2 is now held twice, yet Dispose disposes its value only once.
			repository.GetOrAdd(2, k => new Counted());
			var single = new SingleValueRepository<Counted>();
			var c = single.GetOrAdd(() => new Counted());

			repository.Dispose();
			single.Dispose();

			Assert.Equal(new[] { 1, 1, 1 }, new[] { a.Disposals, b.Disposals, c.Disposals });
			Assert.Equal(0, repository.Count + single.Count);
		}

		sealed class Counted : IDisposable
		{
			public int Disposals { get; private set; }

			public void Dispose()
			{
				this.Disposals++;
			}
		}
	}
}
