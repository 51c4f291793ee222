using UnityEngine;
using System.Collections.Generic;

namespace SytaRen.EyeTracking {
  /// <summary>
  /// A little weighting class that gets a whole slew of Vector2 values,
  /// the amount of values being defined by the 'history' variable, and then
  /// does a weighting of the queue for smoother gaze point positioning.
  /// 
  /// Add a new vector location to the 'Queue' and the rest will be
  /// taken care of.
  /// </summary>
  public class VectorSmoother {

    List<Vector2> queue;
    int history;
    float cutoff;

    public VectorSmoother(int history, float cutoff = float.MaxValue) {
      queue = new List<Vector2>();
      this.history = history;
      this.cutoff = cutoff;
    }

    public Vector2 AddPoint(Vector2 newPoint) {
      Enqueue(newPoint);
      return WeightedAverage();
    }

    void Enqueue(Vector2 p) {
      // A jump farther than the cutoff from the newest point clears the history, so smoothing does
      // not drag across a saccade.
      if (queue.Count > 0 && Vector2.Distance(p, queue[0]) > cutoff) {
        queue.Clear();
      } else {
        // This trims before the insert, so up to history + 1 points are kept.
        while (queue.Count > history) {
          queue.RemoveAt(queue.Count - 1);
        }
      }
      // The newest point sits at index 0 and gets the largest weight.
      queue.Insert(0, p);
    }

    private Vector2 WeightedAverage() {
      // This is never zero after Enqueue, because the queue always holds at least one point.
      float totalVotes = GetTotalVotes();

      float x = 0f;
      float y = 0f;
      for (int i = 0; i < queue.Count; i++) {
        float iVote = GetVote(i) / totalVotes;
        x += iVote * queue[i].x;
        y += iVote * queue[i].y;
      }
      return new Vector2(x, y);
    }

    private float GetTotalVotes() {
      float total = 0;
      for (int i = 0; i < queue.Count; i++) {
        total += GetVote(i);
      }
      return total;
    }

    private float GetVote(int index) {
      // Weights are 1, 1/2, 1/3 and so on. With two points the newest counts 2/3 and the older
      // 1/3.
      return 1f / (index + 1);
    }
  }
}
