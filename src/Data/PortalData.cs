using System;
using System.Linq;
using GeoJSON.Net.Feature;

namespace shop.data {
  /// <summary>A model file of a portal project, as the portal's API reads and writes it.</summary>
  public class ProjectFile {
    public int projectId;
    public int modelId;
    public string name;
    public ModelMetadata metadata;
  }

  public class ModelMetadata {
    public FeatureCollection geo;
  }

  /// <summary>A portal project; models is filled only by the project detail call.</summary>
  public class API_Portal_Project : IComparable<API_Portal_Project> {
    public int projectId;
    public string name;
    public double? latitude;
    public double? longitude;
    public double? elevation;
    public ProjectFile[] models;

    public ProjectFile FindFile(string fileName) {
      return models?.FirstOrDefault(m => m.name == fileName);
    }

    public int CompareTo(API_Portal_Project other) {
      return string.Compare(name, other?.name, StringComparison.CurrentCulture);
    }
  }

  /// <summary>A portal note; saved views are notes that carry a camera.</summary>
  public class NoteData {
    public int noteId;
    public string note;
    public float[] position;
    public camera camera;
    public int zUp;
  }

  public class camera {
    public float[] position;
    public float[] target;
    public float fov;
  }

  public class Environments {
    public EnvironmentInfo staging;

    public class EnvironmentInfo {
      public string url;
    }
  }

  public class UploadLink {
    public string presignedUrl;
  }
}
