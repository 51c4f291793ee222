/*
 * Builds scanpath points on a session that uses the shared book layout and checks how GetFixations
 * groups them by fixation number. It also checks which hit type and word a fixation takes, its
 * weighted position, and how a fixation tests overlap with a time span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.Utilities.Fixation;
using Xunit;
using static SytaRen.TransferModel.Session.SessionData;

namespace SytaRen.Test.Tests.TransferModel
{
	public class FixationTests
	{
		static ScanpathPoint Point(int? fixation, float start, float end, ScanpathPoint.HitType hit, int? word = null, float x = 0, int cluster = 1)
		{
			// YRaw takes the same value as x, so each point lies on the diagonal and both
			// coordinates of an average come out equal.
			return new ScanpathPoint { Fixation = fixation, StartTime = start, EndTime = end, Hit = hit, WordIndex = word, XRaw = x, YRaw = x, ClusterCount = cluster };
		}

		[Fact]
		public void ScanpathGroupsIntoFixationsByNumber()
		{
			var data = new SessionData { Info = new SessionInfo { Id = 1 }, BookLayout = BookLayoutTests.Layout() };
			foreach (var point in new[] {
				Point(1, 0.0f, 0.1f, ScanpathPoint.HitType.Word, 2, 10, 1),
				Point(1, 0.1f, 0.15f, ScanpathPoint.HitType.Image, null, 40, 3),
				Point(1, 0.2f, 0.4f, ScanpathPoint.HitType.Word, 3),
				Point(null, 0.4f, 0.5f, ScanpathPoint.HitType.Unknown),
				Point(2, 0.5f, 0.6f, ScanpathPoint.HitType.Unknown),
				Point(1, 0.6f, 0.7f, ScanpathPoint.HitType.Word, 2) })
			{
				point.Parent = data;
				data.CleanedScanpath.AddLast(point);
			}

			var fixations = data.GetFixations();

			// Only consecutive runs of one number form a fixation; points without a number are dropped.
			Assert.Equal(new[] { 1, 2, 1 }, fixations.Select(f => f.Index));
			var first = fixations.First();
			// The end time 0.4 is the third point's end, so the 0.05 s gap after the image point
			// still counts toward the duration.
			Assert.Equal((0f, 0.4f, 3), (first.StartTime, first.EndTime, first.Count));
			Assert.Equal(0.4f, first.Duration, 5);
			// Word wins by duration over the image; word 3 has the longest look.
			Assert.Equal((ScanpathPoint.HitType.Word, (int?)3), (first.HitType, first.WordIndex));
			Assert.Equal(("nu", 1), (first.Word.Measure.Word, first.Word.LineIndex));
			// Weighting x by ClusterCount gives (10*1 + 40*3 + 0*1) / 5 = 26.
			Assert.Equal(new JsonVector2(26f, 26f), first.GetWeightedAverage());
			Assert.Null(fixations.Skip(1).First().WordIndex);
			// A second call returns the same collection instance.
			Assert.Same(fixations, data.GetFixations());
		}

		[Theory]
		[InlineData(0.5f, 1.0f, true)]
		[InlineData(1.2f, 1.5f, true)]
		[InlineData(2.0f, 3.0f, true)]
		[InlineData(0.0f, 0.9f, false)]
		[InlineData(2.1f, 3.0f, false)]
		public void FixationsIntersectSpansTheyOverlap(float start, float end, bool expected)
		{
			// One fixation from 1.0 s to 2.0 s; a span touching either end counts.
			var fixation = new Fixation(new List<ScanpathPoint> {
				Point(4, 1.0f, 1.4f, ScanpathPoint.HitType.Word), Point(4, 1.4f, 2.0f, ScanpathPoint.HitType.Word) });
			Assert.Equal(expected, fixation.IntersectsWith(start, end));
		}

		[Fact]
		public void AFixationHoldsOneNumberOnly()
		{
			Assert.Empty(new FixationCollection(new SessionData(), new List<ScanpathPoint>()));
			// Points with different fixation numbers cannot form one Fixation.
			Assert.Throws<InvalidOperationException>(() => new Fixation(new List<ScanpathPoint> {
				Point(1, 0, 1, ScanpathPoint.HitType.Word), Point(2, 1, 2, ScanpathPoint.HitType.Word) }));
		}
	}
}
