/*
 * Lists the selected institution's reading groups in a table. UpdateGroups clears the table and
 * starts a loading task whose single job stores the server result under "groups".
 * AsyncUpdateGroups then places each group that is not hidden and reapplies the search text.
 * Clicking a row pushes the planned-readings screen for that group. The bin button opens a yes/no
 * dialog, and confirming marks the group hidden, drops its row and saves the group to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.TransferModel.Planning;
using SytaRen.Web;
using TMPro;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;

namespace SytaRen
{
	public class GuiReadingGroup : MonoBehaviour {
		
		
		[ScreenTransition]
		public static ScreenTransition GoToPlannedReadings(long readingGroupId)
		{
			return ScreenTransition.CreatePushTransition<GuiPlannedReadings, long>(readingGroupId);
		}

		[SerializeField] private DRASATORComboButton addButton = null;
		[SerializeField] private SearchField search = null;
		[SerializeField] private Table.TableView table = null;
		
		[Inject] public EventManager EventManager { private get; set; }
		[Inject] public ILoginManager Login { private get; set; }
		[Inject] public IServerAPI Server { private get; set; }
		[Inject] public LoadingTask.Factory TaskFactory { private get; set; }
		[Inject] public MarkdownTrigger.Factory MarkdownFactory { private get; set; }
		
		private void Start() {
			
			addButton.SetText("+");
			addButton.SetTextRight(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.group.header.create"));
			addButton.ToggleIcon(false);
			// A null payload with OnEditGroup stands for a new group.
			addButton.OnClick.AddListener(() => EventManager.TriggerEvent(EventManager.Event.OnEditGroup, this, null));

			// Every edit of the search text reapplies the table filter with the new text.
			search.onValueChanged.AddListener(FilterGroups);
			
			table.SetHeaders(SmartLocalization.LanguageManager.Instance.GetTextArray("teacher.groups.columns"));
			DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, table.GetHeader(0), "help.teacher.groups.name");
			DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, table.GetHeader(1), "help.teacher.groups.description");
			table.SetColumnWeak(1);
			// The delete-column help icon is anchored at (1, 0), unlike the name and description
			// icons, which use the default anchor.
			DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, table.GetHeader(2), "help.teacher.groups.delete", new Vector2(1f, 0f));
		}

		private void Update() {}

		public void UpdateGroups()
		{
			// Old rows disappear at once, before the request returns.
			table.Clear();

			// The job counts as complete only on HTTP 200. Its result is stored under "groups",
			// the key AsyncUpdateGroups reads.
			var task = TaskFactory.Create("GuiReadingGroup.UpdateGroups").AddJob("GetReadingGroupsForInstitutions",
				t => t.Server.GetReadingGroupsForInstitutions(new[] { Login.SelectedInstitution.Id },
					(r, s) => t.MarkJobComplete("groups", r, s == HttpStatusCode.OK), 
					(e, s) => t.MarkJobFailed())).SetOnComplete(AsyncUpdateGroups);
			
			EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
		}

		private void AsyncUpdateGroups(LoadingCarry carry, bool success)
		{
			// On failure the table stays empty from UpdateGroups and only the filter is reapplied.
			if (success)
			{
				IEnumerable<ReadingGroup> grps = carry.GetValue<List<ReadingGroup>>("groups");
				table.Clear();
				table.OnTableHover.RemoveAllListeners();
				table.ResetScroll();
				
				// Groups marked hidden, which is how ConfirmedRemove deletes them, are never
				// shown.
				grps = grps.Where(g => !g.IsHidden); //filter out hidden
				
				// Row indexes count only visible groups, so rows stay contiguous from 0.
				for(int i = 0; i < grps.Count(); i++){
					var grp= grps.Skip(i).First();
					PlaceGroup(grp, i);
				}
			}
			
			// Reapplies the current search text so newly placed rows respect it.
			FilterGroups();
		}

		private void FilterGroups()
		{
			FilterGroups(search.Text);
		}
		
		private void FilterGroups(string query)
		{
			table.SearchAndActivate(query);
		}

		/// <summary>
		/// Matching is case-insensitive against title or description, and a null field never
		/// matches.
		/// </summary>
		private bool ContainsSearch(ReadingGroup g)
		{
			var text = search.Text.ToLower().Trim();
			
			if (ContainedIn(text, g.Title)) return true;
			if (ContainedIn(text, g.Description)) return true;
			
			return false;
		}
		
		private bool ContainedIn(string target, string container)
		{
			if (container == null) return false;
			return container.ToLower().Contains(target);
		}
		
		//- Internal
		
		private void PlaceGroup(ReadingGroup group, int row){
			
			// The title and description cells share this action, so clicking either one opens the
			// group.
			var action = new Action(() => EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, GoToPlannedReadings(group.Id)));
			// The group is passed as the row's object, which lets DeleteRow find the row later.
			table.WriteInCell(row, 0, group.GetTitle(), action, group);
			// Newlines become spaces so a description fits on one row.
			table.WriteInCell(row, 1, group.Description.Replace('\n', ' '), action, group);
			DRASATORUtils.PlaceHoverButtonInTable(table, row, 2, "Sprites/garbage_bin_default", () => RemoveGroup(group));
		}

		
		private void RemoveGroup(ReadingGroup group)
		{
			var args = new GuiDialog.Args();
			args.Header = SmartLocalization.LanguageManager.Instance.GetTextValue("teacher.groups.dialog.header");
			args.Subtitle = SmartLocalization.LanguageManager.Instance.GetTextValue("teacher.groups.dialog.question");
			args.AddOption(SmartLocalization.LanguageManager.Instance.GetTextValue("main.no"), d => d.Dismiss());
			args.AddOption(SmartLocalization.LanguageManager.Instance.GetTextValue("main.yes"), d => ConfirmedRemove(d, group));
			// AutoHide is off, so the dialog stays until an option dismisses it.
			args.AutoHide = false;
			var dialog = ScreenTransition.CreatePushTransition<GuiDialog, GuiDialog.Args>(args);
			EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, dialog);
		}
		
		private void ConfirmedRemove(GuiDialog dialog, ReadingGroup group)
		{
			// Removal is a soft delete: the flag is saved rather than the group being deleted. The
			// dialog closes only through the server's completion callback.
			group.IsHidden = true;
			table.DeleteRow(group);
			Server.SaveReadingGroup(group, (r, s) => dialog.Dismiss());
		}
	}
}
