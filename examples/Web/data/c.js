var c = "raw script";
