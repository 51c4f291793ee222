using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Table {
    public static class TableLayoutUtils {
        public static void PlaceInCell(int row, int col, MonoBehaviour mono, TableLayoutGroup table,
            Action onClick = null)
            => PlaceInCell(row, col, 1, 1, mono, table, onClick);

        public static void PlaceInCell(int row, int col, int rowSpan, int colSpan, MonoBehaviour mono,
            TableLayoutGroup table, Action onClick = null) {
            // Set values of table layout element.
            var ele = mono.SecureComponent<TableLayoutElement>();
            // Rows and columns are indices into the table grid. A span of 1 means the element
            // fills only its own cell.
            ele.row = row;
            ele.column = col;
            ele.rowSpan = rowSpan;
            ele.columnSpan = colSpan;
            // Place mono inside the table gameobject.
            ele.transform.SetParent(table.transform, false);
            // Check if mono contains a button.
            var btn = mono.GetComponent<Button>();
            // Unlike WriteToCell, existing listeners are kept and the button is not toggled.
            // Calling this twice on the same object adds the callback twice.
            if (btn != null) {
                // Check if onClick event is null then skip this step.
                if (onClick != null) {
                    // Assign the onClick event to ON_CLICK listener to get called when parent button is called.
                    btn.onClick.AddListener(onClick.Invoke);
                }
            }
        }

        /// <summary>
        /// Instantiates the given prefab and places it in the given cell. 
        /// </summary>
        /// <param name="row">Row of the cell.</param>
        /// <param name="col">Column of the cell.</param>
        /// <param name="rowSpan">Row span of the cell. 1 if no span.</param>
        /// <param name="colSpan">Column span of the cell. 1 if no span.</param>
        /// <param name="text">New text to insert.</param>
        /// <param name="prefab">Text prefab.</param>
        /// <param name="table">TableLayoutGroup to place the text in.</param>
        /// <param name="onClick">Callback when cell is clicked. Only works if the prefab contains a
        /// <see cref="Button"/>.</param>
        /// <returns>Returns instantiated object.</returns>
        public static TMP_Text WriteToCellPrefab(int row, int col, int rowSpan, int colSpan, string text,
            TMP_Text prefab, TableLayoutGroup table, Action onClick = null) {
            // The copy is created without a parent. WriteToCell then reparents it under the table.
            var instance = UnityEngine.Object.Instantiate(prefab);
            return WriteToCell(row, col, rowSpan, colSpan, text, instance, table, onClick);
        }

        /// <summary>
        /// Write specified text into the column in a row in a table which already exists. To create a table first 
        /// use a <see cref="TableBuilder"/>.
        /// Note that text must be in a <see cref="TMP_Text"/> component. If this function is called 
        /// multiple times with different columns of a same row and the table is set to fixed column size then
        /// you need to specify the preferred width of the text ahead of time using
        /// <see cref="SetPreferredSize"/> or <see cref="SetMinimumSize"/>. Note that min and preferred size 
        /// must be set before calling the <see cref="TableLayoutGroup.CalculateLayoutInputHorizontal"/>
        /// corresponding to the table. Otherwise the text will just be squeezed to fit.
        /// </summary>
        /// <param name="row">The row of the cell.</param>
        /// <param name="col">The column of the cell.</param>
        /// <param name="text">The text.</param>
        /// <param name="label">The Label of Text.</param>
        /// <param name="table">The table in which the text will be written</param>
        /// <returns>Returns the TMP_Text object that was used.</returns>
        public static TMP_Text WriteToCell(int row, int col, int rowSpan, int colSpan, string text,
            TMP_Text label, TableLayoutGroup table, Action onClick = null) {
            // A null label or table is a no-op that returns null. Text and cell values are left
            // untouched in that case.
            if (label == null || table == null) {
                return null;
            }

            label.text = text;
            var ele = label.SecureComponent<TableLayoutElement>();			
            ele.row = row;
            ele.column = col;
            ele.rowSpan = rowSpan;
            ele.columnSpan = colSpan;
            var btn = label.GetComponent<Button>();
            // Old listeners are cleared first because a label passed in again, for example a
            // pooled one, would otherwise run its earlier callbacks too.
            if (btn != null) {
                // Remove everything if there were any callbacks before.
                btn.onClick.RemoveAllListeners();
                // Check if onClick event is null then skip this step.
                if (onClick != null) {
                    // Assign the onClick event to ON_CLICK listener to get called when parent button is called.
                    btn.onClick.AddListener(onClick.Invoke);
                }
                // The button stays enabled only when a callback was attached. A label reused
                // without a callback then does not act clickable.
                btn.enabled = onClick != null;
            }
            // Passing false keeps the local position, rotation and scale instead of the world
            // ones. The layout then positions the cell by its row and column.
            label.transform.SetParent(table.transform, false);
            return label;
		}
		
        /// <summary>
        /// Set preferred size of the gameobject for layout. Size can be partial set by
        /// giving -1 to the x or y parameter.
        /// </summary>
        /// <param name="x">Preferred width. Give -1 to avoid changing width.</param>
        /// <param name="y">Preferred height. Give -1 to avoid changing height.</param>
        /// <param name="mono"></param>
        public static void SetPreferredSize(int x, int y, MonoBehaviour mono) {
            LayoutElement le = mono.GetComponent<LayoutElement>();
            // A LayoutElement is added when none exists, so that the table layout can read the
            // requested size.
            if (le == null) le = mono.gameObject.AddComponent<LayoutElement>();
            // Only positive values are applied, so both 0 and -1 leave the current width or height
            // unchanged.
            if (x > 0) le.preferredWidth = x;
            if (y > 0) le.preferredHeight = y;
        }

        /// <summary>
        /// Set minimum size of the gameobject for layout. Size can be partial set by
        /// giving -1 to the x or y parameter.
        /// </summary>
        /// <param name="x">Min width. Give -1 to avoid changing width.</param>
        /// <param name="y">Min height. Give -1 to avoid changing height.</param>
        /// <param name="mono"></param>
        public static void SetMinimumSize(int x, int y, MonoBehaviour mono) {
            LayoutElement le = mono.GetComponent<LayoutElement>();
            if (le == null) le = mono.gameObject.AddComponent<LayoutElement>();
            // Only positive values are applied, so both 0 and -1 leave the current minimum
            // unchanged.
            if (x > 0) le.minWidth = x;
            if (y > 0) le.minHeight = y;
        }

        /// <summary>
        /// Inserts an empty row at the specified index.
        /// If the specified index is less than the number of rows, then all gameobjects at and below the 
        /// specified index will be shifted one index down.
        /// If a gameobject has a rowspan greater than one and overlaps with the
        /// index then its rowspan will be incremented by 1.
        /// </summary>
        /// <param name="index">Index at which to insert the row.</param>
        /// <param name="table">Table in which the row should be inserted.</param>
        public static void InsertEmptyRow(int index, TableLayoutGroup table) {
            // Each element is updated in place by its row number, so the order of the children in
            // the hierarchy does not matter.
            foreach (RectTransform rt in GetRectChildren(table)) {
                var ele = rt.GetComponent<TableLayoutElement>();
                if (ele != null) {
                    // An element spanning rows 2 to 4 (row 2, span 3) grows to span 4 when a row
                    // is inserted at 3 or 4, so it still covers the new row. An element that
                    // starts exactly at the index is not stretched; it moves down instead, because
                    // row < index is required here.
                    if (ele.rowSpan > 1 && ele.row < index && ele.row + ele.rowSpan - 1 >= index) {
                        // In case of rowspan GameObject needs to be incremented
                        ele.rowSpan += 1;
                    } else if (ele.row >= index) {
                        // Or just moved down by 1
                        ele.row += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Destroys an entire row at the specified index.
        /// If the specified index is less than the number of rows, then all gameobjects below the 
        /// specified index will be shifted one index up.
        /// If a gameobject has a rowspan greater than one and overlaps with the
        /// index then its rowspan will be decremented by 1.
        /// </summary>
        /// <param name="index">Index of the row to destroy.</param>
        /// <param name="table">Table in which the row should be destroyed.</param>
        public static void DestroyRow(int index, TableLayoutGroup table) {
            foreach (RectTransform rt in GetRectChildren(table)) {
                var ele = rt.GetComponent<TableLayoutElement>();
                if (ele != null) {
                    if (ele.rowSpan > 1) {
                        // A spanning element that starts at the index, or covers it, loses one row
                        // of span and keeps its start row. Example: row 2, span 3, removing row 2
                        // leaves row 2, span 2, covering the rows that used to be 3 and 4 after
                        // they shift up.
                        if (ele.row <= index && ele.row + ele.rowSpan - 1 >= index) {
                            // For a Gameobject with rowspan remove from rowspan
                            ele.rowSpan -= 1;
                        } else if (ele.row > index) {
                            // Or move it up
                            ele.row -= 1;
                        }
                    } else {
                        // Only single-row elements are destroyed. An element spanning several rows
                        // is never destroyed by this method, even if its span drops to 1.
                        if (ele.row == index) {
                            // If it is in the row then just get rid of it.
                            UnityEngine.Object.Destroy(rt.gameObject);
                        } else if (ele.row > index) {
                            // Or move it up
                            ele.row -= 1;
                        }
                    }
                }
            }
        }

        public static IEnumerable<RectTransform> GetRectChildren(TableLayoutGroup table) {
            // The true argument includes inactive children, so hidden cells are shifted too. The
            // parent filter keeps only direct children, which skips nested elements inside cells.
            // It also skips the table's own RectTransform, which GetComponentsInChildren returns
            // as well.
            return table.GetComponentsInChildren<RectTransform>(true).Where(rt => rt.transform.parent == table.transform);
        }
    }
}
