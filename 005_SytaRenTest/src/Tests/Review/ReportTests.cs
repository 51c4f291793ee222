/*
 * Tests reports from building through PDF export. A report is built from a template, edited, and
 * merged with one student's overrides into a final per-student view. Opening a report screen
 * fetches the student's sessions and their stats only when a student is given. The layout
 * calculator places an attention component's elements around its icon and stacks misread words.
 * ReportExporter writes a PDF, read back as Latin-1 text, whose operators and page breaks are
 * asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using NSubstitute;
using SytaRen.Extensions;
using SytaRen.Reports;
using SytaRen.Screen;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.Review
{
	/// <summary>A report's components, their merge per student, their layout, and the PDF export.</summary>
	public class ReportTests
	{
		/// <summary>
		/// A report over the last thirty days whose template lists the given component types in
		/// order.
		/// </summary>
		static Report FromTemplate(params ReportComponentType[] components)
		{
			var report = new Report(DateTimeOffset.Now.AddDays(-30), DateTimeOffset.Now, 5L);
			report.ReflectTemplateSelection(new ReportTemplate { Components = components.ToList() });
			return report;
		}

		/// <summary>Sets a component's element values as the report screen stores them: each with its hidden flag.</summary>
		static void Fill(Report.ComponentData component, params (string Element, object Value)[] values)
		{
			// Each value is stored with its hidden flag set to false, so it shows unless changed.
			foreach (var (element, value) in values)
			{
				component.ElementData[element] = value;
				component.ElementHidden[element] = false;
			}
		}

		[Fact]
		public void AReportBuiltFromATemplateIsEditedAndMergedForEachStudent()
		{
			// The components get ids 1, 2 and 3 in template order.
			var report = FromTemplate(ReportComponentType.Title, ReportComponentType.Attention, ReportComponentType.Notes);

			// The new Misread component gets id 4 at index 1: [1, 4, 2, 3].
			report.AddComponentAfter(0, ReportComponentType.Misread);
			report.SwapComponents(2, 3);
			// Swapping indices 2 and 3 gives [1, 4, 3, 2]; removing index 2 leaves [1, 4, 2].
			report.RemoveComponent(2);
			Fill(report.GlobalData.GetWithId(1), ("title", "Læserapport"));
			Fill(report.GlobalData.GetWithId(4), ("word", "hund"));
			// Ida's own word, and the attention component hidden for her only.
			var ida = report.GetDataContent(5);
			ida.GetWithId(4).ElementData["word"] = "kat";
			ida.GetWithId(2).Hidden = true;

			Assert.Equal(new[] { (1, ReportComponentType.Title), (4, ReportComponentType.Misread), (2, ReportComponentType.Attention) },
				report.GlobalData.Components.Select(c => (c.Id, c.ComponentType)));
			var forIda = report.GetFinalDataContent(5);
			Assert.Equal(new[] { "Læserapport", "kat" }, forIda.Components.Take(2).Select(c => c.ElementData.Values.Single()));
			// A component the student hides comes out hidden with no element data.
			Assert.Equal((true, 0), (forIda.Components[2].Hidden.Value, forIda.Components[2].ElementData.Count));
			// Student 6 has no overrides, so the global word holds.
			Assert.Equal("hund", report.GetFinalDataContent(6).GetWithId(4).ElementData["word"]);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void AStudentsReportOpensWithTheirSessionsAndStatsAGroupsWithoutThem(bool forStudent)
		{
			using var program = new TestProgram();
			program.AddLoadingOverlay();
			program.Container.BindSubstitute<IToast>();
			// The canvas exporter is substituted; the screen needs one resolved.
			program.Container.BindSubstitute<CanvasExporter>();
			var server = program.Resolve<IServerAPI>();
			var report = FromTemplate(ReportComponentType.Graph);
			report.Id = 3;
			server.GetReport(3, Arg.InvokeDelegate<ResponseDelegate<Report>>(report, HttpStatusCode.OK), Arg.Any<ErrorDelegate>());
			server.GetSessionStats(Arg.Any<IEnumerable<long>>(),
				Arg.InvokeDelegate<ResponseDelegate<SessionStats>>(new SessionStats(), HttpStatusCode.OK), Arg.Any<ErrorDelegate>());
			var go = new GameObject("GuiReport");
			go.SetActive(false);
			var screen = program.Container.InstantiateComponent<GuiReport>(go);
			// Either student 1 or, with null, a group report.
			screen.Initialize(report.Info, forStudent ? TestData.Get<User>(1) : null);

			Assert.True(program.LoadAsync(screen)());
			// Session infos for report 3 and user 1 are fetched only for a student.
			server.Received(forStudent ? 1 : 0).GetSessionInfosForReport(3, 1, Arg.Any<ResponseDelegate<List<SessionInfo>>>(), Arg.Any<ErrorDelegate>());
			// The stats are of the sessions the report covers for the student.
			server.Received(forStudent ? 1 : 0).GetSessionStats(Arg.Is<IEnumerable<long>>(ids => ids.Single() == 1),
				Arg.Any<ResponseDelegate<SessionStats>>(), Arg.Any<ErrorDelegate>());
		}

		[Fact]
		public void AStudentsViewTakesTheirOwnChoicesFirstAndTheGlobalOnesOtherwise()
		{
			var report = FromTemplate(ReportComponentType.Attention);
			var global = report.GlobalData.Components[0];
			Fill(global, ("header", "Lange blik"), ("count", "3"), ("notes", "Ingen noter"));
			// The notes are hidden globally, while their value stays set.
			global.ElementHidden["notes"] = true;
			var ida = report.GetDataContent(5).Components[0];
			// A student's null value falls back to the global one, as the final header shows.
			ida.ElementData["header"] = null;
			ida.ElementHidden["count"] = true;

			var final = report.GetFinalDataContent(5).Components[0];

			Assert.Equal(false, final.Hidden);
			// Every hidden element, whether hidden by the student (count) or globally (notes),
			// ends with null data.
			Assert.Equal(new Dictionary<string, object> { ["header"] = "Lange blik", ["count"] = null, ["notes"] = null }, final.ElementData);
			Assert.Equal(new Dictionary<string, bool> { ["header"] = false, ["count"] = true, ["notes"] = true }, final.ElementHidden);
			// User 0 has no per-student data, and the merge throws.
			Assert.Throws<ArgumentNullException>(() => report.GetFinalDataContent(0));
		}

		[Fact]
		public void AnAttentionComponentIsLaidOutAroundItsIcon()
		{
			// Laid out for a width of 800.
			var calculator = new ReportLayoutCalculator(ComponentType.Get(ReportComponentType.Attention), 800);

			Assert.Equal(new[] { "header", "icon", "notes", "circle", "count" }, calculator.GetOrderedElements());
			// Given elements come back in layout order; the unknown "count2" goes last.
			Assert.Equal(new[] { "header", "icon", "count", "count2" }, calculator.GetOrderedElements(new[] { "count2", "icon", "count", "header" }));
			Assert.Equal(Rect.MinMaxRect(0, 0, 800, 50), calculator.GetBoundsForElement("header"));
			// Below the header, 5 further down; the notes to its right take the rest of the width.
			Assert.Equal(Rect.MinMaxRect(0, 55, 50, 105), calculator.GetBoundsForElement("icon"));
			// The notes start 5 right of the 50-wide icon and have zero height until a drawn
			// height is set.
			Assert.Equal(Rect.MinMaxRect(55, 55, 800, 55), calculator.GetBoundsForElement("notes"));
			// The count badge sits inside the icon's right edge.
			Assert.Equal(Rect.MinMaxRect(30, 55, 50, 75), calculator.GetBoundsForElement("count"));
			// Height is the lowest bottom so far, the icon's 105.
			Assert.Equal(105, calculator.GetCurrentHeight());
			calculator.SetActualHeight("notes", 120);
			// Notes drawn 120 high end at 55 + 120 = 175.
			Assert.Equal(175, calculator.GetCurrentHeight());
		}

		[Fact]
		public void MoreMisreadWordsStackUnderEachOtherAtTheirDrawnHeights()
		{
			var calculator = new ReportLayoutCalculator(ComponentType.Get(ReportComponentType.Misread), 600);

			foreach (var word in new[] { "word", "word1", "word2" })
			{
				// Each word's bounds are asked before its height is set, so the next word starts
				// below the drawn height.
				calculator.GetBoundsForElement(word);
				calculator.SetActualHeight(word, 30);
			}

			Assert.Equal(new[] { 0f, 30f, 60f }, new[] { "word", "word1", "word2" }.Select(w => calculator.GetBoundsForElement(w).yMin));
			Assert.Equal(600, calculator.GetBoundsForElement("word2").width);
			// Three words of 30 each: 0, 30, 60, and a total height of 90.
			Assert.Equal(90, calculator.GetCurrentHeight());
		}

		static string Export(Report report, long userId)
		{
			// A fresh program per export, disposed once the file is written.
			using var program = new TestProgram();
			// The offscreen canvas only draws graphs, which these reports do not have.
			program.Container.BindSubstitute<CanvasExporter>();
			// A unique file name, so exports never share a file.
			var path = Path.Combine(TestProgram.Root, Guid.NewGuid() + ".pdf");

			program.Resolve<ReportExporter>().ExportToPDF(report, userId, path);

			// Latin-1 maps each byte to one character, so PDF operators and the text in the
			// streams compare as plain strings.
			return Encoding.Latin1.GetString(File.ReadAllBytes(path));
		}

		[Fact]
		public void AStudentsReportIsExportedAsAPdf()
		{
			var report = FromTemplate(ReportComponentType.Title, ReportComponentType.Attention, ReportComponentType.Misread, ReportComponentType.Misread);
			report.Info.Title = "Forår";
			Fill(report.GlobalData.Components[0], ("title", "Læserapport for Ida"));
			Fill(report.GlobalData.Components[1], ("header", "Lange blik"), ("icon", "att_3_small_default"), ("notes", ""), ("circle", null), ("count", "3"));
			Fill(report.GlobalData.Components[2], ("word", "hund"));
			Fill(report.GlobalData.Components[3], ("word", "skjult"));
			// Student 5 hides the fourth component, so its word is left out of the PDF.
			report.GetDataContent(5).Components[3].Hidden = true;

			var pdf = Export(report, 5);

			Assert.StartsWith("%PDF-1.4", pdf);
			Assert.EndsWith("%%EOF\n", pdf);
			// One page.
			Assert.Contains("/Count 1 ", pdf);
			Assert.Contains("/Title (Forår)", pdf);
			// The title at 13 pt, the attention count and the misread word at 8 pt, the count's red badge.
			Assert.Matches(@"BT /F1 13 Tf 0 0 0 rg 1 0 0 1 43 [\d.]+ Tm \(Læserapport for Ida\) Tj ET", pdf);
			Assert.Matches(@"BT /F1 8 Tf 0 0 0 rg 1 0 0 1 [\d.]+ [\d.]+ Tm \(3\) Tj ET", pdf);
			Assert.Matches(@"BT /F1 8 Tf 0 0 0 rg 1 0 0 1 43 [\d.]+ Tm \(hund\) Tj ET", pdf);
			// Red stroke and fill set together, for the count badge.
			Assert.Contains("1 0 0 RG 1 0 0 rg", pdf);
			Assert.DoesNotContain("skjult", pdf);
			// The logo, top right.
			Assert.Single(Regex.Matches(pdf, "/Subtype /Image /Width 200 /Height 64"));
		}

		[Fact]
		public void ComponentsThatDoNotFitGoWholeOntoANewPageWithItsOwnLogo()
		{
			// Forty components, more than fit on one page.
			var types = Enumerable.Repeat(ReportComponentType.Misread, 40).ToArray();
			var report = FromTemplate(types);
			for (int i = 0; i < types.Length; i++)
			{
				Fill(report.GlobalData.Components[i], ("word", "ord" + i));
			}

			var pdf = Export(report, 5);

			// Two pages, each with its own logo image.
			Assert.Contains("/Count 2 ", pdf);
			Assert.Equal(2, Regex.Matches(pdf, "/Subtype /Image").Count);
			// Every word appears exactly once, so no component is split or repeated across the
			// break.
			Assert.All(Enumerable.Range(0, 40), i => Assert.Single(Regex.Matches(pdf, $@"\(ord{i}\) Tj")));
			// The second page's content begins with the word that did not fit on the first.
			var pages = Regex.Matches(pdf, @"stream\n(.*?)\nendstream", RegexOptions.Singleline).Select(m => m.Groups[1].Value)
				.Where(s => s.Contains(" Tj")).ToList();
			Assert.Equal(2, pages.Count);
			Assert.Contains("(ord0) Tj", pages[0]);
			Assert.Contains("(ord39) Tj", pages[1]);
		}
	}
}
